/*
 * Checks numeric routines the measuring code uses: LombScargleTransform.FASPER on unevenly timed
 * samples, and two filters. The filters keep their history in App static arrays, hence the shared
 * App statics collection.
 */
using System;
using HeartRatePlusII;
using Xunit;

namespace HeartRatePlusII.Tests
{
    /// <summary>The signal processing the measuring loop rests on: filters and Lomb-Scargle.</summary>
    [Collection("App statics")]
    public class SignalTests
    {
        [Fact]
        public void FasperFindsTheFrequencyOfASineAtUnevenTimesAndNoPeakInNoise()
        {
            var random = new Random(7);
            // Builds 130 samples at gaps of 0.7 to 1.1 s and checks that wk2[jmax] is the top
            // power. It returns the peak frequency wk1[jmax] and prob. Seed 7 repeats the series
            // each run.
            double[] Periodogram(Func<double, double> signal)
            {
                int n = 130;
                double[] x = new double[n], y = new double[n];
                double t = 0;
                for (int i = 0; i < n; i++)
                {
                    t += 0.7 + 0.4 * random.NextDouble();
                    x[i] = t;
                    y[i] = signal(t);
                }
                double hifac = (x[n - 1] - x[0]) / (n - 1), prob = 0;
                double[] wk1 = new double[32768], wk2 = new double[32768];
                int nout = 0, jmax = 0;
                LombScargleTransform.FASPER(x, y, n, 8, ref hifac, ref wk1, ref wk2, 32768, ref nout, ref jmax, ref prob);
                for (int i = 0; i < nout; i++)
                    Assert.True(wk2[i] <= wk2[jmax]);
                return new[] { wk1[jmax], prob };
            }

            double[] sine = Periodogram(t => Math.Sin(2 * Math.PI * 0.1 * t));
            double[] noise = Periodogram(t => random.NextDouble() - 0.5);

            // The 0.1 Hz sine must peak within 5 % with a tiny prob, while noise must not.
            Assert.InRange(sine[0], 0.095, 0.105);
            Assert.True(sine[1] < 1e-6);
            Assert.True(noise[1] > 0.05);
        }

        [Fact]
        public void HighPassSettlesAConstantToZeroAndLowPassToItself()
        {
            // Fresh arrays keep history from earlier tests out.
            App.xHP30 = new float[3];
            App.yHP30 = new float[3];
            App.xLP30 = new float[15];
            var highPass = new Filtro_HP_30Hz_07Hz();
            var lowPass = new Filtro_LP_30Hz_2Hz();
            float high = 0, low = 0;
            for (int i = 0; i < 600; i++)
            {
                high = highPass.IIr(100);
                low = lowPass.Fir(100);
            }
            // After 600 inputs of 100, the high-pass output settles near 0 and the low-pass near
            // 100.
            Assert.InRange(high, -0.5f, 0.5f);
            Assert.InRange(low, 99.5f, 100.5f);
        }
    }
}

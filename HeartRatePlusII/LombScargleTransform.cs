using System;

namespace HeartRatePlusII
{
    /// <summary>
    /// Fast Lomb-Scargle periodogram of unevenly sampled data (Press and Rybicki 1989): the data
    /// are extirpolated onto a regular grid and transformed with an FFT.
    /// </summary>
    public static class LombScargleTransform
    {
        /// <summary>
        /// Number of grid points each sample is spread over.
        /// </summary>
        const int MACC = 4;

        /// <summary>
        /// X = sample times (s), Y = values, N = number of samples, OFAC = oversampling factor,
        /// HIFAC = highest frequency as a multiple of the mean Nyquist frequency (not changed).
        /// On return WK1[0..NOUT) holds the frequencies (Hz, increasing from 1/(span*OFAC)),
        /// WK2[0..NOUT) the normalised power, JMAX the index of the highest power and PROB its
        /// false-alarm probability (small = significant peak).
        /// Throws ArgumentException when the FFT grid would not fit in NWK points.
        /// </summary>
        public static void FASPER(double[] X, double[] Y, int N, int OFAC, ref double HIFAC, ref double[] WK1, ref double[] WK2, int NWK, ref int NOUT, ref int JMAX, ref double PROB)
        {
            if (WK1 == null || WK1.Length < NWK)
            {
                WK1 = new double[NWK];
            }
            if (WK2 == null || WK2.Length < NWK)
            {
                WK2 = new double[NWK];
            }

            NOUT = (int)(0.5 * OFAC * HIFAC * N);
            double nfreqt = OFAC * HIFAC * N * MACC;
            int nfreq = 64;
            while (nfreq < nfreqt)
            {
                nfreq <<= 1;
            }
            int ndim = nfreq << 1;
            if (ndim > NWK)
            {
                throw new ArgumentException("Lomb-Scargle: workspaces too small (" + ndim + " > " + NWK + ")");
            }

            // Mean, variance (n - 1) and time span of the data.
            double ave = 0, var = 0, xmin = X[0], xmax = X[0];
            for (int j = 0; j < N; j++)
            {
                ave += Y[j];
                xmin = Math.Min(xmin, X[j]);
                xmax = Math.Max(xmax, X[j]);
            }
            ave /= N;
            for (int j = 0; j < N; j++)
            {
                var += (Y[j] - ave) * (Y[j] - ave);
            }
            var = N > 1 ? var / (N - 1) : 0;
            double xdif = xmax - xmin;

            JMAX = 0;
            PROB = 1;
            if (NOUT <= 0 || xdif <= 0)
            {
                // No time span: no frequency can be resolved.
                NOUT = 0;
                WK1[0] = 0;
                WK2[0] = 0;
                return;
            }

            // Grid 1 receives Y - mean at position t * fac, grid 2 receives 1 at twice that position.
            double[] re1 = new double[ndim], im1 = new double[ndim];
            double[] re2 = new double[ndim], im2 = new double[ndim];
            double fac = ndim / (xdif * OFAC);
            for (int j = 0; j < N; j++)
            {
                double ck = ((X[j] - xmin) * fac) % ndim;
                double ckk = (2.0 * ck) % ndim;
                Spread(Y[j] - ave, re1, ck);
                Spread(1.0, re2, ckk);
            }

            // Bin k of each transform is sum(h * exp(+i * w_k * t)) with w_k = 2 * pi * k * df.
            FFT(re1, im1);
            FFT(re2, im2);

            double df = 1.0 / (xdif * OFAC);
            double pmax = -1;
            for (int j = 0; j < NOUT; j++)
            {
                int k = j + 1;
                // tau: tan(2 w tau) = sum(sin 2wt) / sum(cos 2wt).
                double hypo = Math.Sqrt(re2[k] * re2[k] + im2[k] * im2[k]);
                double hc2wt = hypo > 0 ? 0.5 * re2[k] / hypo : 0.5;
                double hs2wt = hypo > 0 ? 0.5 * im2[k] / hypo : 0;
                double cwt = Math.Sqrt(Math.Max(0, 0.5 + hc2wt));
                double swt = Math.Sqrt(Math.Max(0, 0.5 - hc2wt)) * (hs2wt < 0 ? -1 : 1);
                // den = sum(cos^2(w(t - tau))), N - den = sum(sin^2(w(t - tau))).
                double den = 0.5 * N + hc2wt * re2[k] + hs2wt * im2[k];
                double c = cwt * re1[k] + swt * im1[k];
                double s = cwt * im1[k] - swt * re1[k];
                double cterm = den > 1e-12 ? c * c / den : 0;
                double sterm = N - den > 1e-12 ? s * s / (N - den) : 0;

                WK1[j] = k * df;
                WK2[j] = var > 0 ? (cterm + sterm) / (2 * var) : 0;
                if (WK2[j] > pmax)
                {
                    pmax = WK2[j];
                    JMAX = j;
                }
            }

            // Significance of the peak against white noise.
            double expy = Math.Exp(-pmax);
            double effm = 2.0 * NOUT / OFAC;
            PROB = effm * expy;
            if (PROB > 0.01)
            {
                PROB = 1.0 - Math.Pow(1.0 - expy, effm);
            }
        }

        /// <summary>
        /// Extirpolation: adds y to the MACC grid points around position x (periodic grid) with
        /// Lagrange weights, so that sums of smooth functions over the grid match those at x.
        /// </summary>
        static void Spread(double y, double[] grid, double x)
        {
            int n = grid.Length;
            int ilo = (int)Math.Floor(x) - (MACC / 2 - 1);
            for (int j = 0; j < MACC; j++)
            {
                double w = 1;
                for (int i = 0; i < MACC; i++)
                {
                    if (i != j)
                    {
                        w *= (x - (ilo + i)) / (j - i);
                    }
                }
                grid[((ilo + j) % n + n) % n] += y * w;
            }
        }

        /// <summary>
        /// In-place radix-2 complex FFT with a positive exponent: F[k] = sum(f[m] * exp(2 pi i k m / n)).
        /// The length must be a power of two.
        /// </summary>
        static void FFT(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }
                j ^= bit;
                if (i < j)
                {
                    double t = re[i]; re[i] = re[j]; re[j] = t;
                    t = im[i]; im[i] = im[j]; im[j] = t;
                }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                double ang = 2 * Math.PI / len;
                double wr = Math.Cos(ang), wi = Math.Sin(ang);
                for (int i = 0; i < n; i += len)
                {
                    double cr = 1, ci = 0;
                    for (int j = 0; j < len / 2; j++)
                    {
                        int a = i + j, b = i + j + len / 2;
                        double tr = re[b] * cr - im[b] * ci;
                        double ti = re[b] * ci + im[b] * cr;
                        re[b] = re[a] - tr; im[b] = im[a] - ti;
                        re[a] += tr; im[a] += ti;
                        double ncr = cr * wr - ci * wi;
                        ci = cr * wi + ci * wr;
                        cr = ncr;
                    }
                }
            }
        }
    }
}

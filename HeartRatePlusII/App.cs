/*
 * Maps Bluetooth LE UUID strings to readable service and characteristic names, and runs two
 * filters that each take one sample per call. BleNamesResolver fills two dictionaries once in its
 * constructor, and every lookup afterwards only reads them, falling back to fixed "Unknown ..."
 * strings on a miss. Filtro_HP_30Hz_07Hz is a second-order recursive stage and Filtro_LP_30Hz_2Hz
 * a 15-tap stage. Each stage shifts its history kept in static arrays on App, then returns one
 * output, so calls must arrive in sample order. MyFrame is an empty subclass of the Xamarin.Forms
 * frame control.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace HeartRatePlusII
{
    /// <summary>
    /// Each instance builds its own tables. Keys are full 128-bit UUIDs written in lowercase with
    /// hyphens, and the default string comparer matches them exactly and case-sensitively, so an
    /// uppercase or short 16-bit form of a listed UUID finds nothing.
    /// </summary>
    public class BleNamesResolver
    {
        /// <summary>
        /// Service UUID to name; written only by the constructor and only read afterwards.
        /// </summary>
        private Dictionary<string, string> mServices = new Dictionary<String, string>();
        /// <summary>
        /// Characteristic UUID to name, filled and used the same way as mServices.
        /// </summary>
        private Dictionary<string, string> mCharacteristics = new Dictionary<string, string>();

        public BleNamesResolver()
        {
            // Dictionary.Add throws ArgumentException on a repeated key, so adding a UUID already
            // in a table makes the constructor fail.
            mServices.Add("00001811-0000-1000-8000-00805f9b34fb", "Alert Notification Service");
            mServices.Add("0000180f-0000-1000-8000-00805f9b34fb", "Battery Service");
            mServices.Add("00001810-0000-1000-8000-00805f9b34fb", "Blood Pressure");
            mServices.Add("00001805-0000-1000-8000-00805f9b34fb", "Current Time Service");
            mServices.Add("00001818-0000-1000-8000-00805f9b34fb", "Cycling Power");
            mServices.Add("00001816-0000-1000-8000-00805f9b34fb", "Cycling Speed and Cadence");
            mServices.Add("0000180a-0000-1000-8000-00805f9b34fb", "Device Information");
            mServices.Add("00001800-0000-1000-8000-00805f9b34fb", "Generic Access");
            mServices.Add("00001801-0000-1000-8000-00805f9b34fb", "Generic Attribute");
            mServices.Add("00001808-0000-1000-8000-00805f9b34fb", "Glucose");
            mServices.Add("00001809-0000-1000-8000-00805f9b34fb", "Health Thermometer");
            mServices.Add("0000180d-0000-1000-8000-00805f9b34fb", "Heart Rate");
            mServices.Add("00001812-0000-1000-8000-00805f9b34fb", "Human Interface Device");
            mServices.Add("00001802-0000-1000-8000-00805f9b34fb", "Immediate Alert");
            mServices.Add("00001803-0000-1000-8000-00805f9b34fb", "Link Loss");
            mServices.Add("00001819-0000-1000-8000-00805f9b34fb", "Location and Navigation");
            mServices.Add("00001807-0000-1000-8000-00805f9b34fb", "Next DST Change Service");
            mServices.Add("0000180e-0000-1000-8000-00805f9b34fb", "Phone Alert Status Service");
            mServices.Add("00001806-0000-1000-8000-00805f9b34fb", "Reference Time Update Service");
            mServices.Add("00001814-0000-1000-8000-00805f9b34fb", "Running Speed and Cadence");
            mServices.Add("00001813-0000-1000-8000-00805f9b34fb", "Scan Parameters");
            mServices.Add("00001804-0000-1000-8000-00805f9b34fb", "Tx Power");

            // A UUID placed in both tables would be reported as a service by resolveUuid, because
            // that method checks mServices first.
            mCharacteristics.Add("00002a43-0000-1000-8000-00805f9b34fb", "Alert Category ID");
            mCharacteristics.Add("00002a42-0000-1000-8000-00805f9b34fb", "Alert Category ID Bit Mask");
            mCharacteristics.Add("00002a06-0000-1000-8000-00805f9b34fb", "Alert Level");
            mCharacteristics.Add("00002a44-0000-1000-8000-00805f9b34fb", "Alert Notification Control Point");
            mCharacteristics.Add("00002a3f-0000-1000-8000-00805f9b34fb", "Alert Status");
            mCharacteristics.Add("00002a01-0000-1000-8000-00805f9b34fb", "Appearance");
            mCharacteristics.Add("00002a19-0000-1000-8000-00805f9b34fb", "Battery Level");
            mCharacteristics.Add("00002a49-0000-1000-8000-00805f9b34fb", "Blood Pressure Feature");
            mCharacteristics.Add("00002a35-0000-1000-8000-00805f9b34fb", "Blood Pressure Measurement");
            mCharacteristics.Add("00002a38-0000-1000-8000-00805f9b34fb", "Body Sensor Location");
            mCharacteristics.Add("00002a22-0000-1000-8000-00805f9b34fb", "Boot Keyboard InAdd Report");
            mCharacteristics.Add("00002a32-0000-1000-8000-00805f9b34fb", "Boot Keyboard OutAdd Report");
            mCharacteristics.Add("00002a33-0000-1000-8000-00805f9b34fb", "Boot Mouse InAdd Report");
            mCharacteristics.Add("00002a5c-0000-1000-8000-00805f9b34fb", "CSC Feature");
            mCharacteristics.Add("00002a5b-0000-1000-8000-00805f9b34fb", "CSC Measurement");
            mCharacteristics.Add("00002a2b-0000-1000-8000-00805f9b34fb", "Current Time");
            mCharacteristics.Add("00002a66-0000-1000-8000-00805f9b34fb", "Cycling Power Control Point");
            mCharacteristics.Add("00002a65-0000-1000-8000-00805f9b34fb", "Cycling Power Feature");
            mCharacteristics.Add("00002a63-0000-1000-8000-00805f9b34fb", "Cycling Power Measurement");
            mCharacteristics.Add("00002a64-0000-1000-8000-00805f9b34fb", "Cycling Power Vector");
            mCharacteristics.Add("00002a08-0000-1000-8000-00805f9b34fb", "Date Time");
            mCharacteristics.Add("00002a0a-0000-1000-8000-00805f9b34fb", "Day Date Time");
            mCharacteristics.Add("00002a09-0000-1000-8000-00805f9b34fb", "Day of Week");
            mCharacteristics.Add("00002a00-0000-1000-8000-00805f9b34fb", "Device Name");
            mCharacteristics.Add("00002a0d-0000-1000-8000-00805f9b34fb", "DST Offset");
            mCharacteristics.Add("00002a0c-0000-1000-8000-00805f9b34fb", "Exact Time 256");
            mCharacteristics.Add("00002a26-0000-1000-8000-00805f9b34fb", "Firmware Revision String");
            mCharacteristics.Add("00002a51-0000-1000-8000-00805f9b34fb", "Glucose Feature");
            mCharacteristics.Add("00002a18-0000-1000-8000-00805f9b34fb", "Glucose Measurement");
            mCharacteristics.Add("00002a34-0000-1000-8000-00805f9b34fb", "Glucose Measurement Context");
            mCharacteristics.Add("00002a27-0000-1000-8000-00805f9b34fb", "Hardware Revision String");
            mCharacteristics.Add("00002a39-0000-1000-8000-00805f9b34fb", "Heart Rate Control Point");
            mCharacteristics.Add("00002a37-0000-1000-8000-00805f9b34fb", "Heart Rate Measurement");
            mCharacteristics.Add("00002a4c-0000-1000-8000-00805f9b34fb", "HID Control Point");
            mCharacteristics.Add("00002a4a-0000-1000-8000-00805f9b34fb", "HID Information");
            mCharacteristics.Add("00002a2a-0000-1000-8000-00805f9b34fb", "IEEE 11073-20601 Regulatory Certification Data List");
            mCharacteristics.Add("00002a36-0000-1000-8000-00805f9b34fb", "Intermediate Cuff Pressure");
            mCharacteristics.Add("00002a1e-0000-1000-8000-00805f9b34fb", "Intermediate Temperature");
            mCharacteristics.Add("00002a6b-0000-1000-8000-00805f9b34fb", "LN Control Point");
            mCharacteristics.Add("00002a6a-0000-1000-8000-00805f9b34fb", "LN Feature");
            mCharacteristics.Add("00002a0f-0000-1000-8000-00805f9b34fb", "Local Time Information");
            mCharacteristics.Add("00002a67-0000-1000-8000-00805f9b34fb", "Location and Speed");
            mCharacteristics.Add("00002a29-0000-1000-8000-00805f9b34fb", "Manufacturer Name String");
            mCharacteristics.Add("00002a21-0000-1000-8000-00805f9b34fb", "Measurement Interval");
            mCharacteristics.Add("00002a24-0000-1000-8000-00805f9b34fb", "Model Number String");
            mCharacteristics.Add("00002a68-0000-1000-8000-00805f9b34fb", "Navigation");
            mCharacteristics.Add("00002a46-0000-1000-8000-00805f9b34fb", "New Alert");
            mCharacteristics.Add("00002a04-0000-1000-8000-00805f9b34fb", "Peripheral Preferred Connection Parameters");
            mCharacteristics.Add("00002a02-0000-1000-8000-00805f9b34fb", "Peripheral Privacy Flag");
            mCharacteristics.Add("00002a50-0000-1000-8000-00805f9b34fb", "PnP ID");
            mCharacteristics.Add("00002a69-0000-1000-8000-00805f9b34fb", "Position Quality");
            mCharacteristics.Add("00002a4e-0000-1000-8000-00805f9b34fb", "Protocol Mode");
            mCharacteristics.Add("00002a03-0000-1000-8000-00805f9b34fb", "Reconnection Address");
            mCharacteristics.Add("00002a52-0000-1000-8000-00805f9b34fb", "Record Access Control Point");
            mCharacteristics.Add("00002a14-0000-1000-8000-00805f9b34fb", "Reference Time Information");
            mCharacteristics.Add("00002a4d-0000-1000-8000-00805f9b34fb", "Report");
            mCharacteristics.Add("00002a4b-0000-1000-8000-00805f9b34fb", "Report Map");
            mCharacteristics.Add("00002a40-0000-1000-8000-00805f9b34fb", "Ringer Control Point");
            mCharacteristics.Add("00002a41-0000-1000-8000-00805f9b34fb", "Ringer Setting");
            mCharacteristics.Add("00002a54-0000-1000-8000-00805f9b34fb", "RSC Feature");
            mCharacteristics.Add("00002a53-0000-1000-8000-00805f9b34fb", "RSC Measurement");
            mCharacteristics.Add("00002a55-0000-1000-8000-00805f9b34fb", "SC Control Point");
            mCharacteristics.Add("00002a4f-0000-1000-8000-00805f9b34fb", "Scan Interval Window");
            mCharacteristics.Add("00002a31-0000-1000-8000-00805f9b34fb", "Scan Refresh");
            mCharacteristics.Add("00002a5d-0000-1000-8000-00805f9b34fb", "Sensor Location");
            mCharacteristics.Add("00002a25-0000-1000-8000-00805f9b34fb", "Serial Number String");
            mCharacteristics.Add("00002a05-0000-1000-8000-00805f9b34fb", "Service Changed");
            mCharacteristics.Add("00002a28-0000-1000-8000-00805f9b34fb", "Software Revision String");
            mCharacteristics.Add("00002a47-0000-1000-8000-00805f9b34fb", "Supported New Alert Category");
            mCharacteristics.Add("00002a48-0000-1000-8000-00805f9b34fb", "Supported Unread Alert Category");
            mCharacteristics.Add("00002a23-0000-1000-8000-00805f9b34fb", "System ID");
            mCharacteristics.Add("00002a1c-0000-1000-8000-00805f9b34fb", "Temperature Measurement");
            mCharacteristics.Add("00002a1d-0000-1000-8000-00805f9b34fb", "Temperature Type");
            mCharacteristics.Add("00002a12-0000-1000-8000-00805f9b34fb", "Time Accuracy");
            mCharacteristics.Add("00002a13-0000-1000-8000-00805f9b34fb", "Time Source");
            mCharacteristics.Add("00002a16-0000-1000-8000-00805f9b34fb", "Time Update Control Point");
            mCharacteristics.Add("00002a17-0000-1000-8000-00805f9b34fb", "Time Update State");
            mCharacteristics.Add("00002a11-0000-1000-8000-00805f9b34fb", "Time with DST");
            mCharacteristics.Add("00002a0e-0000-1000-8000-00805f9b34fb", "Time Zone");
            mCharacteristics.Add("00002a07-0000-1000-8000-00805f9b34fb", "Tx Power Level");
            mCharacteristics.Add("00002a45-0000-1000-8000-00805f9b34fb", "Unread Alert Status");
        }

        ///<summary>
        ///Resolves the human readable name of a service based on the UUID.
        ///</summary>
        public string resolveServiceName(string uuid)
        {
            string humanReadableName = null;
            // On a miss TryGetValue sets the out value to null, so the null check below is the
            // not-found test; a null uuid makes TryGetValue throw ArgumentNullException instead.
            // For example, "0000180d-0000-1000-8000-00805f9b34fb" gives "Heart Rate", while the
            // same UUID in uppercase gives "Unknown Service".
            mServices.TryGetValue(uuid, out humanReadableName);
            if (humanReadableName == null)
            {
                humanReadableName = "Unknown Service";
            }
            return humanReadableName;
        }

        /// <summary>
        /// Same lookup as resolveServiceName against the characteristic table;
        /// "00002a37-0000-1000-8000-00805f9b34fb" gives "Heart Rate Measurement", and any absent
        /// key gives "Unknown Characteristic".
        /// </summary>
        public string resolveCharacteristicName(string uuid)
        {
            string humanReadableName = null;
            mCharacteristics.TryGetValue(uuid, out humanReadableName);
            if (humanReadableName == null)
            {
                humanReadableName = "Unknown Characteristic";
            }
            return humanReadableName;
        }

        /// <summary>
        /// Tries services before characteristics and prefixes the matching category, so
        /// "00002a19-0000-1000-8000-00805f9b34fb" yields "Characteristic: Battery Level". A UUID in
        /// neither table yields "Unknown UUID".
        /// </summary>
        public string resolveUuid(string uuid)
        {
            string humanReadableName;
            mServices.TryGetValue(uuid, out humanReadableName);
            if (humanReadableName != null)
            {
                return ("Service: " + humanReadableName);
            }

            // The out variable is null here only because the service lookup missed; this call
            // overwrites it with the characteristic result.
            mCharacteristics.TryGetValue(uuid, out humanReadableName);
            if (humanReadableName != null)
            {
                return ("Characteristic: " + humanReadableName);
            }

            humanReadableName = "Unknown UUID";
            return humanReadableName;
        }

        /// <summary>
        /// Tests membership in the fixed table only, so a service UUID not listed above returns
        /// false.
        /// </summary>
        public bool isService(string uuid)
        {
            if (mServices.ContainsKey(uuid))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same membership test as isService, against the characteristic table.
        /// </summary>
        public bool isCharacteristic(string uuid)
        {
            if (mCharacteristics.ContainsKey(uuid))
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// The base type is written fully qualified because inside this namespace the bare name Frame
    /// resolves to HeartRatePlusII.Frame.
    /// </summary>
    public class MyFrame : Xamarin.Forms.Frame
    {
        public MyFrame()
        {
        }
    }

    /// <summary>
    /// Second-order recursive filter in direct form I. Past inputs live in App.xHP30 and past
    /// outputs in App.yHP30; both are static, so every instance shares one history, and each array
    /// needs at least NCoef + 1 = 3 elements.
    /// </summary>
    class Filtro_HP_30Hz_07Hz
    {
        /// <summary>
        /// Filter order: the number of past inputs and past outputs used besides the current
        /// sample.
        /// </summary>
        public const int NCoef = 2;

        /// <summary>
        /// Computes y[k] = A0·x[k] + A1·x[k-1] + A2·x[k-2] − B1·y[k-1] − B2·y[k-2]. With zero
        /// history, a first sample of 1 returns about 0.9014. The three A coefficients sum to zero,
        /// so a steady input decays toward 0.
        /// </summary>
        public float IIr(float NewSample)
        {
            // A holds the input (feedforward) coefficients and B the output (feedback) ones with
            // B[0] = 1, which is why the loop below never reads B[0]. Both arrays are rebuilt on
            // every call and narrowed to float where used.
            double[] A = { 0.9013902354433763, -1.8027804708867525, 0.9013902354433763 };
            double[] B = { 1.0000000000000000, -1.7933030916006667, 0.8127496664416388 };
            int n;
            // Blinda a implementação do filtro
            for (n = NCoef; n > 0; n--)
            {
                // The shift runs from the oldest slot downward so each value is copied before it
                // is overwritten; counting upward would copy slot 0 into every slot. The previous
                // output moves into yHP30[1] here, before yHP30[0] is recomputed.
                App.xHP30[n] = App.xHP30[(n - 1)];     // Salva o valor de x recebido
                App.yHP30[n] = App.yHP30[(n - 1)];     // Salva o valor de y resultante
            }
            // The new sample must be stored after the shift, or the shift would push it into the
            // x[k-1] slot.
            App.xHP30[0] = NewSample;       // Atualiza o buffer de entrada
            App.yHP30[0] = ((float)A[0]) * App.xHP30[0];    // Calcula o primeiro ponto
            for (n = 1; n <= NCoef; n++)     // Executa a implementação do filtro
            {
                // Accumulates in float. The feedback terms read outputs from the previous two
                // calls, so a skipped or repeated call changes every later result.
                App.yHP30[0] += ((float)A[n]) * App.xHP30[n] - ((float)B[n]) * App.yHP30[n];
            }
            // The returned value also stays in yHP30[0], where the next call shifts it into the
            // y[k-1] slot.
            return App.yHP30[0];
        }
    }

    /// <summary>
    /// 15-tap non-recursive filter. Its input history is the static array App.xLP30, shared by
    /// every instance and needing at least Ntap elements; it keeps no output history.
    /// </summary>
    class Filtro_LP_30Hz_2Hz
    {
        public const int Ntap = 15; // Número de coeficientes do filtro

        /// <summary>
        /// Returns the weighted sum of the newest 15 inputs. H is symmetric about its middle tap
        /// H[7] and its taps sum to about 1, so a constant input comes out at nearly the same level
        /// once 15 samples have filled the buffer, and the output lags the input by 7 samples.
        /// </summary>
        public float Fir(float NewSample)
        {
            double [] H = {0.03989533220021687,0.049221324908212155,0.058619926756445034,0.06749929841981461,0.07523890164078609,0.0812565232872762,0.08507600733450661,0.08638537090548469,0.08507600733450661,0.0812565232872762,0.07523890164078609,0.06749929841981461,0.058619926756445034,0.049221324908212155,0.03989533220021687};  // Matriz com os coeficientes do filtro
            float Output = 0.0f;   // Armazena a saida do filtro
            int n;
            // Blinda a implementação do filtro
            for (n = (Ntap - 1); n > 0; n--)
            {
                // Same oldest-first shift as in the second-order stage; the value that was in
                // xLP30[14] is dropped.
                App.xLP30[n] = App.xLP30[(n - 1)];     // Salva o valor de x recebido
            }
            App.xLP30[0] = NewSample;       // Atualiza o buffer de entrada
            // Executa a implementação do filtro
            for (n = 0; n < Ntap; n++)
            {
                // Output restarts at 0 on each call, so the result depends only on the current
                // buffer; with zero history, a first sample of 1 yields H[0], about 0.0399.
                Output += ((float)H[n]) * App.xLP30[n];
            }
            return Output;
        }
    }
}

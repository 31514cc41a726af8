/*
 * Declares the interfaces through which shared code reaches device-specific services: the BLE
 * adapter, app settings, status bar styling, picture picking, camera capture, screenshots, stored
 * variables and notification registration. Each contract holds only signatures, so the behaviour
 * comes from whichever implementation the app supplies.
 */
using nexus.protocols.ble;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using static OxyPlot.Axes.Axis;

namespace HeartRatePlusII
{
    public interface IGetBLE
    {
        IBluetoothLowEnergyAdapter GetBLE();
    }

    public interface IAppSettingsHelper
    {
        void OpenAppSettings();
    }

    public interface IStatusBar
    {
        void SetStatusBarLighter();
        void SetStatusBarDarker();
    }

    public interface IPicturePicker
    {
        Task<Stream> GetImageStreamAsync();
    }

    public interface IGetCameraAccess
    {
        /// <summary>
        /// Takes the frame rate, torch state and whether to start the session in one call, and
        /// reports its outcome as a string.
        /// </summary>
        string InitCamera(int FPS, bool TorchMode, bool StartSession);
        void LockFocusAndExposure(bool Lock);
        bool DatiDisponibili();
        Frame ReadAvRed();
        void WriteCameraParameters();
    }

    public interface IScreenshotService
    {
        /// <summary>
        /// Returns the screenshot as a byte array, leaving any conversion to a stream or image to
        /// the caller.
        /// </summary>
        byte[] Capture();
    }

    public interface IGetVariables
    {
        string GetBaseResourcesFolder();
        bool iOSVersion11();
        string GetHtmlPage(string path);
        bool IsIphoneXDevices();
        void SaveVariable(string key, string value);
        string GetVariable(string key);
        void SaveCicloRespiro(string value);
        string GetCicloRespiro();
        int[] GetCicloRespiroPersonalizzato();
        /// <summary>
        /// The four timing values are saved as separate arguments, while
        /// GetCicloRespiroPersonalizzato returns them together as one int array.
        /// </summary>
        void SaveCicloRespiroPersonalizzato(int inspirazione, int pausa1, int espirazione, int pausa2);
        void closeApplication();
        string DirettorioDB { get; }
    }

    public interface INotificationsInterface
    {
        bool registeredForNotifications();
    }
}

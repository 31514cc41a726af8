/*
 * Lets the user choose the heart-rate source: the phone camera, with a flash on/off setting, or a
 * Bluetooth LE sensor. Each choice is saved through IGetVariables under the keys
 * tipoSensoreAttivo, statoFlash and BLEconnectedID, and Init reads them back. Choosing Bluetooth
 * runs ScanBLE_Refreshing, which drops any notification handler and GATT connection and then calls
 * ScanBLE. ScanBLE fills App.BLEDevices with Heart Rate advertisers and connects, through
 * BLEConectAsync, to the stored device or to the first one found. BLEConectAsync subscribes to
 * measurements that write infBpm and RRintervalBit, and a one-second timer shows them in
 * infoBLEee.
 */
using HeartRatePlusII.Resources;
using nexus.protocols.ble;
using nexus.protocols.ble.scan;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace HeartRatePlusII
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TipoSensore : ContentPage
    {
        /// <summary>
        /// The list entry the user last picked. DeviceList_ItemSelected sets it and passes it to
        /// ShowIconConnected once a connection succeeds.
        /// </summary>
        App.Dev selectedItem;
        /// <summary>
        /// Latest heart rate. The notification callback writes it and the timer reads it. It keeps
        /// its last value between notifications and is never reset, so after a reconnect the old
        /// value shows until a new notification arrives.
        /// </summary>
        int infBpm;
        MyFrame frame;
        /// <summary>
        /// Stop flag for the one-second display timer, which returns false at its next tick once
        /// this is false. BLEConectAsync sets it true after subscribing, and OnAppearing sets it
        /// true too.
        /// </summary>
        bool TimerIsInUse;
        /// <summary>
        /// Bit 4 of the flags byte in the latest measurement. Per the Heart Rate Measurement
        /// format, this bit says whether RR-interval data is present. The timer counts ticks where
        /// it is 0.
        /// </summary>
        int RRintervalBit;
        /// <summary>
        /// Counts timer ticks in a row that see RRintervalBit at 0. It goes back to 0 on the first
        /// tick that sees the bit set.
        /// </summary>
        int ContatoreNoRR;
        /// <summary>
        /// True while ScanBLE is inside ScanForBroadcasts and handling the results. While it is
        /// set, ScanBLE_Refreshing only cancels the running scan and does not start a new one.
        /// </summary>
        bool inScanning;
        /// <summary>
        /// Guard against overlapping connects. BLEConectAsync does nothing while it is set, and
        /// list selections also skip the connect while it is set.
        /// </summary>
        bool inConnecting;
        /// <summary>
        /// Lets only one advertisement be handled at a time. Callbacks that arrive while one is
        /// being handled are dropped, not queued, and that includes the whole time an inline
        /// connect is awaited.
        /// </summary>
        bool managingPeripheral;
        /// <summary>
        /// Set when the stored device turned up in the current scan and was connected there, so the
        /// scan does not also connect to the first list entry afterwards.
        /// </summary>
        bool ExistingConnected;
        /// <summary>
        /// Controls the Android alert shown after a scan that found nothing. Choosing camera, or
        /// declining the Bluetooth settings prompt, turns it off. Choosing Bluetooth turns it back
        /// on.
        /// </summary>
        bool ShowPopUpAvvisoBluetooth = true;
        /// <summary>
        /// Active source, "camera" or "bluetooth". Init reads it again. BLEConectAsync connects
        /// only while it is "bluetooth", and the timer stops once it changes.
        /// </summary>
        string TipoSensoreAttivo = DependencyService.Get<IGetVariables>().GetVariable("tipoSensoreAttivo");
        public TipoSensore()
        {
            InitializeComponent();

            // One shared list instance is given to all four controls, so all of them start in the
            // highlighted style with the closed-dropdown icon.
            List<string> estiloStackLayout = new List<string>();
            estiloStackLayout.Add("evidenziato");
            sceltaSensoreFrame.@class = estiloStackLayout;
            sceltaSensoreLabel.@class = estiloStackLayout;
            sceltaFlashFrame.@class = estiloStackLayout;
            sceltaFlashLabel.@class = estiloStackLayout;
            iconDropDownSensore.Source = "more2xblack.png";
            iconDropDownFlash.Source = "more2xblack.png";
            // Gives the page a token source before anything cancels it. The camera tap, list
            // selection, rescan and OnDisappearing all call Cancel on App.BLE_cts.
            App.BLE_cts = new CancellationTokenSource();
            deviceList.ItemSelected += DeviceList_ItemSelected;

            // Init wires handlers onto the XAML controls. DrawPage then moves contenutoXAML into a
            // code-built frame. Both work on the same control instances, so the handlers stay
            // attached.
            Init();
            DrawPage();
        }

        private void DrawPage()
        {
            try
            {
                // Builds the page in code: an absolute layout that holds a top line on Android, a
                // frame around the XAML content, and a title label placed over the frame's top
                // edge.
                AbsoluteLayout AL_Main = new AbsoluteLayout();
                AL_Main.Margin = new Thickness(0, 0, 0, 0);
                AL_Main.Padding = App.layoutPagina();

                if (Device.RuntimePlatform == "Android")
                {
                    BoxView Linetop = new BoxView()
                    {
                        StyleClass = new[] { "lineTopAndroid" },
                        HeightRequest = 1,
                        Margin = new Thickness(-10, 0, -10, 0)
                    };
                    AL_Main.Children.Add(Linetop);
                    // Y is minus the layout's top padding, so the line sits in the padding area
                    // above the frame. With only WidthProportional set, width 1 means full width
                    // and height 1 stays absolute, matching HeightRequest.
                    AbsoluteLayout.SetLayoutBounds(Linetop, new Rectangle(0,
                           -AL_Main.Padding.Top, 1, 1));
                    AbsoluteLayout.SetLayoutFlags(Linetop, AbsoluteLayoutFlags.WidthProportional);
                }

                frame = new MyFrame //cornice
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HasShadow = false,
                    Margin = new Thickness(0, 7, 0, 0),
                    Content = contenutoXAML
                };

                AL_Main.Children.Add(frame);
                AbsoluteLayout.SetLayoutBounds(frame,
                       new Rectangle(0, 0, 1, 1));
                // SizeProportional makes width and height 1 fill the whole layout, while x and y
                // stay absolute at 0.
                AbsoluteLayout.SetLayoutFlags(frame, AbsoluteLayoutFlags.SizeProportional);

                Label titoloPagina = new Label()
                {
                    StyleClass = new[] { "FrameTitle", "sfondoLabelSezione" },
                    Text = " " + AppResource.String3 + " > " + AppResource.String23 + " ",
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                };
                AL_Main.Children.Add(titoloPagina);

                var ajustment = 0.0;
                if (Device.RuntimePlatform == "Android")
                {
                    ajustment = -4;
                }

                // The title's y is -PaddingTop - 7 (the frame's top margin) + FontSize +
                // adjustment. For example, with a top padding of 10 and font size 18 on Android,
                // that is -10 - 7 + 18 - 4 = -3. The label has not been laid out yet, so Width and
                // Height are -1, which AbsoluteLayout treats as AutoSize.
                AbsoluteLayout.SetLayoutBounds(titoloPagina,
                       new Rectangle(10, -AL_Main.Padding.Top - frame.Margin.Top + titoloPagina.FontSize + ajustment,
                                     titoloPagina.Width, titoloPagina.Height));
                this.Content = AL_Main;
            }
            catch (Exception)
            {
            }
        }

        private  void Init()
        {
            TipoSensoreAttivo = DependencyService.Get<IGetVariables>().GetVariable("tipoSensoreAttivo");
            // Convert.ToBoolean gives false for a missing (null) value. The flash handlers save
            // "True" and "False", which parse back.
            bool statoFlash = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("statoFlash"));

            // Stops any pull-to-refresh spinner left running on the list.
            deviceList.EndRefresh();

            // A stored value other than "camera" or "bluetooth" leaves both panels as the XAML
            // defines them.
            if (TipoSensoreAttivo == "camera")
            {                
                panelOpzioniCamera.IsVisible = true;
                
                sceltaSensoreLabel.Text = AppResource.String60;

                if (statoFlash)
                {
                    sceltaFlashLabel.Text = AppResource.String81;
                }
                else
                {
                    sceltaFlashLabel.Text = AppResource.String82;
                }                
            }
            else if(TipoSensoreAttivo == "bluetooth")
            {
                panelOpzioniCamera.IsVisible = false;
                PanelBLE.IsVisible = true;
                sceltaSensoreLabel.Text = AppResource.String61;
            }

            var estensioniTapGestureRecognizerSceltaSensore = new TapGestureRecognizer();
            // Toggles the sensor dropdown. Closing it restores the highlighted style and shows the
            // status line only when the label reads exactly "Bluetooth". The label's text comes
            // from AppResource, so this match depends on that resource text. Opening it hides
            // PanelBLE, and closing it does not show PanelBLE again.
            estensioniTapGestureRecognizerSceltaSensore.Tapped += (s, e) =>
            {
                if (panelSceltaSensore.IsVisible)
                {
                    panelSceltaSensore.IsVisible = false;
                    List<string> estiloStackLayout = new List<string>();
                    estiloStackLayout.Add("evidenziato");
                    sceltaSensoreFrame.@class = estiloStackLayout;
                    sceltaSensoreLabel.@class = estiloStackLayout;
                    infoBLEee.@class = estiloStackLayout;
                    iconDropDownSensore.Source = "more2xblack.png";

                    if (sceltaSensoreLabel.Text == "Bluetooth")
                    {
                        infoBLEee.IsVisible = true;
                    }
                    else
                    {
                        infoBLEee.IsVisible = false;
                    }
                }
                else
                {
                    List<string> estiloStackLayout = new List<string>();
                    estiloStackLayout.Add("nonEvidenziato");
                    sceltaSensoreFrame.@class = estiloStackLayout;
                    sceltaSensoreLabel.@class = estiloStackLayout;
                    infoBLEee.@class = estiloStackLayout;
                    iconDropDownSensore.Source = "less2xwhite.png";

                    panelSceltaSensore.IsVisible = true;
                    PanelBLE.IsVisible = false;
                }
            };
            sceltaSensoreFrame.GestureRecognizers.Add(estensioniTapGestureRecognizerSceltaSensore);            

            var estensioniTapGestureRecognizerCamera = new TapGestureRecognizer();
            // Switches to the camera. It saves the choice, cancels any scan, ends the refresh
            // spinner and disposes the notification handler so no more BPM values arrive. The
            // display timer stops at its next tick because TipoSensoreAttivo is no longer
            // "bluetooth".
            estensioniTapGestureRecognizerCamera.Tapped += async (s, e) =>
            {
                ShowPopUpAvvisoBluetooth = false;
                infoBLEee.IsVisible = false;
                sceltaSensoreLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
                sceltaSensoreLabel.Text = AppResource.String60;
                panelSceltaSensore.IsVisible = false;
                List<string> estiloStackLayout = new List<string>();
                estiloStackLayout.Add("evidenziato");
                sceltaSensoreFrame.@class = estiloStackLayout;
                sceltaSensoreLabel.@class = estiloStackLayout;
                iconDropDownSensore.Source = "more2xblack.png";
                PanelBLE.IsVisible = false;
                panelOpzioniCamera.IsVisible = true;
                DependencyService.Get<IGetVariables>().SaveVariable("tipoSensoreAttivo", "camera");
                TipoSensoreAttivo = "camera";
                App.BLE_cts.Cancel();
                // EndRefresh is marshalled to the main thread because this lambda continues after
                // awaits.
                await Device.InvokeOnMainThreadAsync(() => { deviceList.EndRefresh(); });
                if (App.notifyHandler != null)
                {
                    App.notifyHandler.Dispose();
                }
                infoBLEee.IsVisible = false;
            };
            camera.GestureRecognizers.Add(estensioniTapGestureRecognizerCamera);

            var estensioniTapGestureRecognizerBluetooth = new TapGestureRecognizer();
            // Bluetooth can be chosen only when App.ble exists; otherwise an alert is shown and
            // nothing is saved.
            estensioniTapGestureRecognizerBluetooth.Tapped += async (s, e) =>
            {
                if(App.ble != null)
                {                    
                    List<string> estiloStackLayout = new List<string>();
                    estiloStackLayout.Add("nonEvidenziato");
                    infoBLEee.@class = estiloStackLayout;
                    sceltaSensoreLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
                    ShowPopUpAvvisoBluetooth = true;
                    infoBLEee.IsVisible = true;
                    sceltaSensoreLabel.Text = AppResource.String61;
                    panelSceltaSensore.IsVisible = false;
                    panelOpzioniCamera.IsVisible = false;
                    // The choice is saved before the scan starts, so it is kept even if the scan
                    // then finds nothing.
                    DependencyService.Get<IGetVariables>().SaveVariable("tipoSensoreAttivo", "bluetooth");
                    TipoSensoreAttivo = "bluetooth";
                    PanelBLE.IsVisible = true;
                    activity.IsVisible = true;
                    // ScanBLE_Refreshing is async void and is not awaited, so this handler returns
                    // at the refresh's first await while the scan carries on.
                    ScanBLE_Refreshing(this, EventArgs.Empty);
                }
                else
                {
                    await this.DisplayAlert(AppResource.String76, AppResource.String103, "OK");
                }
            };
            bluetooth.GestureRecognizers.Add(estensioniTapGestureRecognizerBluetooth);

            var estensioniTapGestureRecognizerFlash = new TapGestureRecognizer();
            // Same open and close toggle as the sensor dropdown, but for the flash options panel.
            estensioniTapGestureRecognizerFlash.Tapped += (s, e) =>
            {
                if (panelSceltaFlash.IsVisible)
                {
                    panelSceltaFlash.IsVisible = false;
                    List<string> estiloStackLayout = new List<string>();
                    estiloStackLayout.Add("evidenziato");
                    sceltaFlashFrame.@class = estiloStackLayout;
                    sceltaFlashLabel.@class = estiloStackLayout;
                    iconDropDownFlash.Source = "more2xblack.png";
                }
                else
                {
                    List<string> estiloStackLayout = new List<string>();
                    estiloStackLayout.Add("nonEvidenziato");
                    sceltaFlashFrame.@class = estiloStackLayout;
                    sceltaFlashLabel.@class = estiloStackLayout;
                    iconDropDownFlash.Source = "less2xwhite.png";
                    panelSceltaFlash.IsVisible = true;
                }
            };
            sceltaFlashFrame.GestureRecognizers.Add(estensioniTapGestureRecognizerFlash);

            //flash on
            var estensioniTapGestureRecognizerSceltaFlashOn = new TapGestureRecognizer();
            estensioniTapGestureRecognizerSceltaFlashOn.Tapped += (s, e) =>
            {
                sceltaFlashLabel.Text = AppResource.String81;

                panelSceltaFlash.IsVisible = false;
                List<string> estiloStackLayout = new List<string>();
                estiloStackLayout.Add("evidenziato");
                sceltaFlashFrame.@class = estiloStackLayout;
                sceltaFlashLabel.@class = estiloStackLayout;
                iconDropDownFlash.Source = "more2xblack.png";

                // Saves the same "True" literal that Init parses with Convert.ToBoolean.
                DependencyService.Get<IGetVariables>().SaveVariable("statoFlash", "True");                
            };
            on.GestureRecognizers.Add(estensioniTapGestureRecognizerSceltaFlashOn);

            //flash off
            var estensioniTapGestureRecognizerSceltaFlashOff = new TapGestureRecognizer();
            estensioniTapGestureRecognizerSceltaFlashOff.Tapped += (s, e) =>
            {
                sceltaFlashLabel.Text = AppResource.String82;

                panelSceltaFlash.IsVisible = false;
                List<string> estiloStackLayout = new List<string>();
                estiloStackLayout.Add("evidenziato");
                sceltaFlashFrame.@class = estiloStackLayout;
                sceltaFlashLabel.@class = estiloStackLayout;
                iconDropDownFlash.Source = "more2xblack.png";

                DependencyService.Get<IGetVariables>().SaveVariable("statoFlash", "False");
            };
            off.GestureRecognizers.Add(estensioniTapGestureRecognizerSceltaFlashOff);
        }

        /// <summary>
        /// Runs again with a null item when its last line clears the selection; the null check makes
        /// that second call do nothing. The stored ID is parsed before anything else, so it must
        /// always hold a valid GUID string.
        /// </summary>
        async void DeviceList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Read on every selection, including the follow-up call with a null item.
            Guid connectedID = new Guid(DependencyService.Get<IGetVariables>().GetVariable("BLEconnectedID"));
            if (e.SelectedItem != null)
            {
                // Disables the panel so that more taps are ignored during the connect. The catch
                // below swallows errors, so the panel is always enabled again afterwards.
                PanelBLE.IsEnabled = false;

                try
                {
                    if (inConnecting == false)
                    {
                        // Ends a running scan first, so its callback cannot start a connect that
                        // competes with this one.
                        App.BLE_cts.Cancel();
                        selectedItem = (App.Dev)e.SelectedItem;
                        // Picking the device that is already stored as connected does nothing
                        // except clear the selection.
                        if (selectedItem.ID != connectedID)
                        {
                            TimerIsInUse = false;
                            if (App.notifyHandler != null)
                            {
                                // The old subscription and connection are torn down before the new
                                // connect, so only one device feeds infBpm.
                                App.notifyHandler.Dispose();
                            }
                            if (App.gattServer != null)
                            {
                                await App.gattServer.Disconnect();
                            }
                            bool connectionCorrect = await BLEConectAsync(selectedItem.ID);
                            if (connectionCorrect == true)
                            {
                                ShowIconConnected(selectedItem);
                            }
                            if (connectionCorrect == true)
                            {
                                // Saved only on success. On failure, BLEConectAsync has already
                                // stored the fixed ID that the placeholder entry also uses.
                                DependencyService.Get<IGetVariables>().SaveVariable("BLEconnectedID", selectedItem.ID.ToString());
                            }
                        }
                    }
                    // Clearing the selection lets the same row be tapped again, and it raises the
                    // null-item call that the check above ignores.
                    deviceList.SelectedItem = null;
                }
                catch (Exception)
                {
                }
                PanelBLE.IsEnabled = true;
            }
        }

        void ShowIconConnected(App.Dev item)
        {
            try
            {
                Guid idSel = item.ID;
                // Every entry is replaced with a copy flagged false, and the entry whose ID
                // matches gets a copy built from item and flagged true. For example, with devices
                // A, B and C and B selected, the flags become false, true, false.
                for (int i = 0; i < App.BLEDevices.Count; i++)
                {
                    App.Dev ble_dev = new App.Dev(App.BLEDevices[i].Name, App.BLEDevices[i].ID, App.BLEDevices[i].Power, false);
                    App.BLEDevices[i] = ble_dev;
                    if (App.BLEDevices[i].ID == idSel)
                    {
                        ble_dev = new App.Dev(item.Name, item.ID, item.Power, true);
                        App.BLEDevices[i] = ble_dev;
                    }
                }
                // Gives the list App.BLEDevices again so the changed flags are shown.
                deviceList.ItemsSource = App.BLEDevices;
            }
            catch (Exception)
            {
            }
        }

        async Task<bool> BLEConectAsync(Guid ID)
        {
            int potenzaSegnale;
            bool risultato = false;
            // When a connect is already running, nothing is attempted and the result is false.
            if (inConnecting == false)
            {
                inConnecting = true;

                // A connect is attempted only while Bluetooth is the active source; otherwise the
                // result stays false.
                if (TipoSensoreAttivo == "bluetooth")
                {
                    try
                    {
                        // Stops the timer of any earlier connection before a new one is started
                        // below.
                        TimerIsInUse = false;
                        App.connection = await App.ble.ConnectToDevice(ID);

                        if (App.connection.IsSuccessful())
                        {
                            App.gattServer = App.connection.GattServer;
                            potenzaSegnale = App.gattServer.Rssi;

                            // Standard Bluetooth SIG UUIDs for the Heart Rate service and its
                            // Heart Rate Measurement characteristic. ScanBLE filters advertisers
                            // with the same service UUID.
                            var Hear_Rate_Service = new Guid("0000180d-0000-1000-8000-00805f9b34fb");
                            var Heart_Rate_Measurement_Characteristic = new Guid("00002a37-0000-1000-8000-00805f9b34fb");

                            // The callback only stores values in fields. Screen updates happen in
                            // the timer, so this callback never touches controls.
                            App.notifyHandler = App.gattServer.NotifyCharacteristicValue(Hear_Rate_Service,
                            Heart_Rate_Measurement_Characteristic, value =>
                            {
                                try
                                {
                                    if (value != null)
                                    {
                                        int num = value.Count();
                                        // Bit 0 of the flags byte picks the BPM format. When it is
                                        // 0 the value is one byte at index 1, for example flags
                                        // 0x10 and byte 72 give 72 BPM. When it is 1 the value is
                                        // two bytes, low byte first, at index 1 and 2.
                                        int start_bit = GetBit(value[0], 0);
                                        int bpm = 0;
                                        if (start_bit == 0)
                                        {
                                            bpm = value[1];
                                        }
                                        else
                                        {
                                            // Two-byte form, low byte first. For example, bytes
                                            // 0x2C and 0x01 give 0x2C | (0x01 << 8) = 300 BPM.
                                            bpm = value[1] | (value[2] << 8);
                                        }
                                        // The timer uses this to track whether RR-interval data is
                                        // arriving.
                                        RRintervalBit = GetBit(value[0], 4);
                                        potenzaSegnale = App.gattServer.Rssi;
                                        infBpm = bpm;
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            });

                            // Set after subscribing, so the new timer's first tick keeps running.
                            TimerIsInUse = true;

                            infoBLEee.IsVisible = true;
                            // Runs every second until a check returns false: the source changed,
                            // TimerIsInUse was cleared, the server is gone or disconnected, or an
                            // exception was caught.
                            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                            {
                                try
                                {
                                    if (TipoSensoreAttivo != "bluetooth")
                                    {
                                        return false;
                                    }
                                    if (TimerIsInUse == false)
                                    {
                                        return false;
                                    }
                                    else
                                    {
                                        infoBLEee.TextColor = App.CombinazioneScelta.Testo;
                                        // For example, five ticks in a row with the bit at 0 bring
                                        // ContatoreNoRR to 5, which is more than 4, so String75 is
                                        // shown in red. During those first four ticks the previous
                                        // text stays.
                                        if (RRintervalBit == 0)
                                        {
                                            ContatoreNoRR++;
                                            if (ContatoreNoRR > 4)
                                            {
                                                infoBLEee.Text = AppResource.String75;
                                                infoBLEee.TextColor = Color.Red;
                                            }
                                        }
                                        else
                                        {
                                            ContatoreNoRR = 0;
                                            // A BPM of 0 means no usable reading, so only the
                                            // signal strength is shown.
                                            if (infBpm != 0)
                                            {
                                                potenzaSegnale = App.gattServer.Rssi;
                                                infoBLEee.Text = (AppResource.String26 + ". " + AppResource.String28 + ": " + potenzaSegnale.ToString() + " BPM: " + infBpm.ToString());
                                            }
                                            else
                                            {
                                                potenzaSegnale = App.gattServer.Rssi;
                                                infoBLEee.Text = (AppResource.String26 + ". " + AppResource.String28 + ": " + potenzaSegnale.ToString());
                                            }
                                        }
                                    }

                                    // Checked after the text update, so a lost connection
                                    // overwrites whatever was just written with String27.
                                    if (App.gattServer == null || App.gattServer.State == ConnectionState.Disconnected)
                                    {
                                        infoBLEee.Text = AppResource.String27;
                                        return false;
                                    }
                                    return true;
                                }
                                catch(Exception)
                                { }
                                // Reached only after a caught exception, so any error stops the
                                // timer.
                                return false;
                            });
                            
                            risultato = true;
                        }
                        else  // error or not found or not connected
                        {
                            infoBLEee.TextColor = App.CombinazioneScelta.Testo;
                            infoBLEee.IsVisible = true;
                            infoBLEee.Text = AppResource.String27;
                            // Stores the same fixed ID as the placeholder entry, which no real
                            // advertiser matches. The next scan therefore does not find a stored
                            // device and connects to the first device it finds.
                            DependencyService.Get<IGetVariables>().SaveVariable("BLEconnectedID", "00000000-0000-0000-0000-000000000000");
                            risultato = false;
                        }
                    }
                    catch (Exception)
                    {
                        infoBLEee.TextColor = App.CombinazioneScelta.Testo;
                        infoBLEee.IsVisible = true;
                        DependencyService.Get<IGetVariables>().SaveVariable("BLEconnectedID", "00000000-0000-0000-0000-000000000000");
                        infoBLEee.Text = AppResource.String27;
                        risultato = false;
                    }
                }
            }
            // Clears the guard on every path, including after a caught exception.
            inConnecting = false;
            return risultato;
        }

        public int GetBit(byte b, int bitNumber)
        {
            // For bitNumber 0 to 7 the mask is 1 shifted left by bitNumber. Any other value leaves
            // the mask at 0, so the result is 0. For example, b = 22 (0x16) gives 1 for bit 4,
            // because 22 & 16 = 16, and 0 for bit 0.
            int maschera = 0;
            if (bitNumber == 0)
            {
                maschera = 1;
            }
            else if (bitNumber == 1)
            {
                maschera = 2;
            }
            else if (bitNumber == 2)
            {
                maschera = 4;
            }
            else if (bitNumber == 3)
            {
                maschera = 8;
            }
            else if (bitNumber == 4)
            {
                maschera = 16;
            }
            else if (bitNumber == 5)
            {
                maschera = 32;
            }
            else if (bitNumber == 6)
            {
                maschera = 64;
            }
            else if (bitNumber == 7)
            {
                maschera = 128;
            }
            if ((b & maschera) == 0)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        async Task ScanBLE()
        {
            try
            {
                bool locationIsOk = true;

                // On Android the scan goes ahead only if CheckLocation returns true; on other
                // platforms it always goes ahead.
                if (Device.RuntimePlatform == Device.Android)
                {
                    locationIsOk = await CheckLocation();
                }

                if (locationIsOk == true)
                {
                    if (App.ble != null)
                    {
                        // The scan ends by itself after 10 seconds. Selecting a device, choosing
                        // camera, refreshing or leaving the page ends it sooner through the same
                        // App.BLE_cts.
                        App.BLE_cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                        // Cleared before the state check, so the list starts empty even when
                        // Bluetooth turns out to be off, and each scan looks for the stored
                        // device anew.
                        App.BLEDevices.Clear();
                        ExistingConnected = false;
                        if (App.ble.CurrentState.Value == EnabledDisabledState.Enabled)
                        {
                            var ScanFilter = new ScanFilter();
                            pullToRefresh.IsVisible = false;
                            inScanning = true;
                            // ScanForBroadcasts is awaited until the token cancels, so the code
                            // after it runs only once scanning has stopped.
                            await App.ble.ScanForBroadcasts(new ScanSettings { Filter = ScanFilter }, async peripheral =>
                            {
                                if (!managingPeripheral)
                                {
                                    managingPeripheral = true;
                                    // The stored ID is parsed for each advertisement, so a
                                    // selection made during the scan is seen by later callbacks.
                                    Guid SensoreConnesso = new Guid(DependencyService.Get<IGetVariables>().GetVariable("BLEconnectedID"));
                                    if (peripheral.Advertisement.Services.Contains(new Guid("0000180d-0000-1000-8000-00805f9b34fb")))
                                    {
                                        string name = peripheral.Advertisement.DeviceName;
                                        if (name == null)
                                        {
                                            name = "Unknow";
                                        }
                                        Guid ID = peripheral.DeviceId;
                                        var Power = "RSSI: " + peripheral.Rssi.ToString();
                                        var bleDev = new App.Dev(name, ID, Power, false);

                                        bool alreadyExist = false;
                                        // Devices are told apart by ID, so the first
                                        // advertisement's RSSI is the one shown for each device.
                                        for (int i = 0; i < App.BLEDevices.Count; i++)
                                        {
                                            if (App.BLEDevices[i].ID == bleDev.ID)
                                            {
                                                alreadyExist = true;
                                            }
                                        }
                                        if (alreadyExist == false)
                                        {
                                            // The stored device is connected as soon as it is
                                            // seen. Its State is set from the connect result, and
                                            // ExistingConnected stops the connect to the first
                                            // entry after the scan.
                                            if (ID == SensoreConnesso)
                                            {
                                                var connectionCorrect = await BLEConectAsync(SensoreConnesso);
                                                bleDev.State = connectionCorrect;
                                                ExistingConnected = true;
                                            }
                                            // Added only after any connect finishes, so the device
                                            // shows up in the list with its connection state
                                            // already set.
                                            App.BLEDevices.Add(bleDev);

                                            await Device.InvokeOnMainThreadAsync(() => { return deviceList.ItemsSource = App.BLEDevices; });
                                        }
                                    }
                                    managingPeripheral = false;
                                }
                            }, App.BLE_cts.Token);
                            // If the stored device was not seen, the first device discovered is
                            // connected to instead and stored on success.
                            if (App.BLEDevices.Count > 0)
                            {
                                if (ExistingConnected == false)
                                {
                                    var connectionCorrect = await BLEConectAsync(App.BLEDevices[0].ID);

                                    if (connectionCorrect == true)
                                    {
                                        DependencyService.Get<IGetVariables>().SaveVariable("BLEconnectedID", App.BLEDevices[0].ID.ToString());
                                    }

                                    // The first entry is rebuilt to carry the connect result,
                                    // because the flag was false when it was added.
                                    App.BLEDevices[0] = new App.Dev(App.BLEDevices[0].Name, App.BLEDevices[0].ID, App.BLEDevices[0].Power, connectionCorrect);
                                    await Device.InvokeOnMainThreadAsync(() => { return deviceList.ItemsSource = App.BLEDevices; });
                                }
                            }
                            else
                            {
                                // Keeps the list from being empty. The check below recognises this
                                // entry by its name.
                                Guid free_Id = new Guid("00000000-0000-0000-0000-000000000000");
                                App.Dev bleDev = new App.Dev(AppResource.String97, free_Id, "", false);
                                // Stores the placeholder's ID as the connected ID, so selecting
                                // the placeholder row counts as picking the stored device and does
                                // nothing.
                                DependencyService.Get<IGetVariables>().SaveVariable("BLEconnectedID", free_Id.ToString());
                                App.BLEDevices.Add(bleDev);
                                await Device.InvokeOnMainThreadAsync(() => { return deviceList.ItemsSource = App.BLEDevices; });
                            }
                            await Device.InvokeOnMainThreadAsync(() => { deviceList.EndRefresh(); });
                            // Cleared only after results and the placeholder are in place, so a
                            // refresh during that time just cancels the token.
                            inScanning = false;

                            var numeroElementsi = App.BLEDevices.Count;
                            activity.IsVisible = false;
                            pullToRefresh.IsVisible = true;
                            if (Device.RuntimePlatform == Device.Android)
                            {
                                // The list is never empty here, because it holds either the found
                                // devices or the placeholder. A placeholder name in first place
                                // means nothing was found.
                                if (App.BLEDevices[0].Name == AppResource.String97)
                                {
                                    if (ShowPopUpAvvisoBluetooth == true)
                                    {
                                        await this.DisplayAlert(AppResource.String76, AppResource.String109, "OK");
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Bluetooth is off. The alert returns true for the String81 button,
                            // which opens the app settings, and false for String82, which falls
                            // back to the camera with the same steps as the camera tap.
                            var toSettings = await DisplayAlert(AppResource.String76, AppResource.String77, AppResource.String81, AppResource.String82);
                            if (toSettings)
                            {
                                DependencyService.Get<IAppSettingsHelper>().OpenAppSettings();
                            }
                            else
                            {
                                ShowPopUpAvvisoBluetooth = false;

                                infoBLEee.IsVisible = false;
                                sceltaSensoreLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
                                sceltaSensoreLabel.Text = AppResource.String60;
                                panelSceltaSensore.IsVisible = false;
                                List<string> estiloStackLayout = new List<string>();
                                estiloStackLayout.Add("evidenziato");
                                sceltaSensoreFrame.@class = estiloStackLayout;
                                sceltaSensoreLabel.@class = estiloStackLayout;
                                iconDropDownSensore.Source = "more2xblack.png";
                                PanelBLE.IsVisible = false;
                                panelOpzioniCamera.IsVisible = true;
                                DependencyService.Get<IGetVariables>().SaveVariable("tipoSensoreAttivo", "camera");
                                TipoSensoreAttivo = "camera";
                                App.BLE_cts.Cancel();
                                await Device.InvokeOnMainThreadAsync(() => { deviceList.EndRefresh(); });
                                if (App.notifyHandler != null)
                                {
                                    App.notifyHandler.Dispose();
                                }
                                infoBLEee.IsVisible = false;
                            }
                        }
                    }
                    else
                    {                       
                        // Shown when App.ble is missing, the same alert as the Bluetooth tap uses.
                        await this.DisplayAlert(AppResource.String76, AppResource.String103, "OK");
                    }
                }                
            }
            catch (Exception)   // something went wrong
            {
            }
        }

        protected async void ScanBLE_Refreshing(object sender, EventArgs e)
        {
            try
            {
                // Cancelling first ends a running scan. While one is running, inScanning is true
                // and this call does nothing more; that scan finishes handling its results.
                App.BLE_cts.Cancel();
                if (inScanning == false)
                {
                    App.BLE_cts.Cancel();
                    // Stops the timer and drops the subscription and the GATT connection before
                    // scanning again, so ScanBLE starts with no device connected.
                    TimerIsInUse = false;
                    if (App.notifyHandler != null)
                    {
                        App.notifyHandler.Dispose();
                    }
                    if (App.gattServer != null)
                    {
                        await App.gattServer.Disconnect();
                    }
                    await ScanBLE();
                }
            }
            catch (Exception)
            {
            }
        }

        protected override async void OnDisappearing()
        {
            base.OnDisappearing();
            try
            {
                // Leaving the page releases the sensor: the scan is cancelled, the timer stops at
                // its next tick, and the connection is closed. Errors are swallowed so the page
                // can still close.
                App.BLE_cts.Cancel();
                TimerIsInUse = false;
                if (App.notifyHandler != null)
                {
                    App.notifyHandler.Dispose();
                }
                if (App.gattServer != null)
                {
                    await App.gattServer.Disconnect();
                }
            }
            catch (Exception)
            {
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Lets a timer started during this visit keep running after an earlier OnDisappearing
            // cleared the flag.
            TimerIsInUse = true;

            // When Bluetooth is the shown source, each appearance runs a full rescan and reconnect
            // and opens PanelBLE in the unhighlighted style.
            if (sceltaSensoreLabel.Text == "Bluetooth")
            {
                panelSceltaSensore.IsVisible = false;
                PanelBLE.IsVisible = true;
                activity.IsVisible = true;
                ScanBLE_Refreshing(this, EventArgs.Empty);

                List<string> estiloStackLayout = new List<string>();
                estiloStackLayout.Clear();
                estiloStackLayout.Add("nonEvidenziato");
                sceltaSensoreFrame.@class = estiloStackLayout;
                sceltaSensoreLabel.@class = estiloStackLayout;
                iconDropDownSensore.Source = "less2xwhite.png";
            }

            // The border colour is read again on each appearance, so a changed colour scheme takes
            // effect when the user returns.
            frame.BorderColor = App.CombinazioneScelta.Cornici;
            App.SetStatusBar();
        }

        protected async Task<bool> CheckLocation()
        {
            try
            {
                var cts = new CancellationTokenSource();
                // Asks for the lowest accuracy with a one-second timeout, racing it against a
                // five-second delay.
                var task = Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Lowest, TimeSpan.FromSeconds(1)));
                var completed = await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(5), cts.Token));
                // Awaiting the finished task rethrows the location error if the request failed. If
                // the delay finishes first, the result is true without a location.
                await completed;
                return true;
            }
            catch (FeatureNotSupportedException fnsEx)
            {
                var s = fnsEx.Message;
                // Handle not supported on device exception
                await this.DisplayAlert(AppResource.String76, AppResource.String105, "OK");
                return false;
            }
            catch (FeatureNotEnabledException fneEx)
            {
                var s = fneEx.Message;
                // Handle not enabled on device exception
                await this.DisplayAlert(AppResource.String76, AppResource.String106, "OK");
                return false;
            }
            catch (PermissionException pEx)
            {
                var s = pEx.Message;
                // Handle permission exception
                await this.DisplayAlert(AppResource.String76, AppResource.String107, "OK");
                return false;
            }
            catch (Exception ex)
            {
                // Unable to get location
                var s = ex.Message;
                // Any other failure shows a different alert that includes the exception message,
                // and the result is false, which stops the scan.
                await this.DisplayAlert(AppResource.String91, AppResource.String108 + " " + ex.Message, "OK");
                return false;
            }
        }
    }
}

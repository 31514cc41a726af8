/*
 * Shows three reminder slots. Each slot has a tappable frame that opens and closes a dropdown
 * panel, a time picker and an "off" control. The constructor wires those handlers once.
 * OnAppearing calls DrawPage on every showing to rebuild the layout and reload each slot from
 * values stored through IGetVariables. Closing a picker stores its hours, minutes and an enabled
 * flag, then calls App.RicaricaPromemoria with the slot number. Tapping "off" stores only a
 * disabled flag before making the same call. The stored keys are shared between the handlers and
 * DrawPage, so their spelling must match in both places.
 */
using System;
using System.Collections.Generic;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace HeartRatePlusII
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Promemoria : ContentPage
    {

        /// <summary>
        /// Enabled flags per slot, filled from storage in DrawPage and read only there to choose
        /// each label's text.
        /// </summary>
        bool reminder1, reminder2, reminder3;

        /// <summary>
        /// Scratch values reused for each slot in turn; each slot overwrites the previous one
        /// before it is turned into a TimeSpan.
        /// </summary>
        int Hours, Minutes;

        /// <summary>
        /// Recreated on every DrawPage call; OnAppearing reads it only after DrawPage, so it is set
        /// by then.
        /// </summary>
        MyFrame frame;

        public Promemoria()
        {
            // Must run before any handler is attached, because the handlers reference the named
            // XAML elements it creates.
            InitializeComponent();

            TapGestureRecognizer panelPromemoria1Tap = new TapGestureRecognizer();

            // Toggles slot 1's panel. When closing, it hides the panel first and restores the
            // "evidenziato" style and "more" icon. When opening, it applies "nonEvidenziato" and
            // the "less" icon before making the panel visible.
            panelPromemoria1Tap.Tapped += (s, e) => 
            {

                if (panelSceltaPromemoria1.IsVisible)
                {

                    panelSceltaPromemoria1.IsVisible = false;
                    sceltaPromemoria1Frame.@class = new List<string>() { "evidenziato" };
                    sceltaPromemoria1Label.@class = new List<string>() { "evidenziato" };
                    iconDropDownPromemoria1.Source = "more2xblack.png";

                }
                else
                {

                    sceltaPromemoria1Frame.@class = new List<string>() { "nonEvidenziato" };
                    sceltaPromemoria1Label.@class = new List<string>() { "nonEvidenziato" };
                    iconDropDownPromemoria1.Source = "less2xwhite.png";
                    panelSceltaPromemoria1.IsVisible = true;

                }

            };
            sceltaPromemoria1Frame.GestureRecognizers.Add(panelPromemoria1Tap);

            // PropertyChanged fires for every property, so only IsFocused changes pass. Of those,
            // only losing focus acts, which is when the picker closes. The chosen time is stored
            // and the reminder enabled even if the time was left unchanged.
            timePickerPromemoria1.PropertyChanged += (sender, e) =>
            {

                if (e.PropertyName == VisualElement.IsFocusedProperty.PropertyName)
                {

                    if (!timePickerPromemoria1.IsFocused)
                    {

                        // Label uses two-digit fields, e.g. Time 7:05 gives "07:05", while the
                        // stored values below use plain ToString and save "7" and "5".
                        sceltaPromemoria1Label.Text = timePickerPromemoria1.Time.Hours.ToString("00") + ":" + timePickerPromemoria1.Time.Minutes.ToString("00");

                        panelSceltaPromemoria1.IsVisible = false;
                        sceltaPromemoria1Frame.@class = new List<string>() { "evidenziato" };
                        sceltaPromemoria1Label.@class = new List<string>() { "evidenziato" };
                        iconDropDownPromemoria1.Source = "more2xblack.png";
                        DependencyService.Get<IGetVariables>().SaveVariable("ts1Hours", timePickerPromemoria1.Time.Hours.ToString());
                        DependencyService.Get<IGetVariables>().SaveVariable("ts1Minutes", timePickerPromemoria1.Time.Minutes.ToString());
                        // The string "True" must stay parseable by Convert.ToBoolean in DrawPage,
                        // and the key must match the one read there.
                        DependencyService.Get<IGetVariables>().SaveVariable("remaider1", "True");
                        // GetAwaiter's result is discarded, so the handler returns without waiting
                        // for the reminder reload to finish.
                        App.RicaricaPromemoria(1).GetAwaiter();

                    }

                }

            };

            // Turning off writes only the flag. ts1Hours and ts1Minutes stay stored, so DrawPage
            // still loads that time into the picker while the label shows String82.
            TapGestureRecognizer offPromemoria1Tap = new TapGestureRecognizer();
            offPromemoria1Tap.Tapped += (s, e) =>
            {

                sceltaPromemoria1Label.Text = HeartRatePlusII.Resources.AppResource.String82;
                panelSceltaPromemoria1.IsVisible = false;
                sceltaPromemoria1Frame.@class = new List<string>() { "evidenziato" };
                sceltaPromemoria1Label.@class = new List<string>() { "evidenziato" };
                iconDropDownPromemoria1.Source = "more2xblack.png";
                DependencyService.Get<IGetVariables>().SaveVariable("remaider1", "False");
                App.RicaricaPromemoria(1).GetAwaiter();

            };
            offPromemoria1.GestureRecognizers.Add(offPromemoria1Tap);


            // Slot 2 repeats slot 1's toggle, picker and off logic with its own controls, "ts2"
            // and "remaider2" keys and reload index 2.
            TapGestureRecognizer panelPromemoria2Tap = new TapGestureRecognizer();

            panelPromemoria2Tap.Tapped += (s, e) =>
            {

                if (panelSceltaPromemoria2.IsVisible)
                {

                    panelSceltaPromemoria2.IsVisible = false;
                    sceltaPromemoria2Frame.@class = new List<string>() { "evidenziato" };
                    sceltaPromemoria2Label.@class = new List<string>() { "evidenziato" };
                    iconDropDownPromemoria2.Source = "more2xblack.png";

                }
                else
                {

                    sceltaPromemoria2Frame.@class = new List<string>() { "nonEvidenziato" };
                    sceltaPromemoria2Label.@class = new List<string>() { "nonEvidenziato" };
                    iconDropDownPromemoria2.Source = "less2xwhite.png";
                    panelSceltaPromemoria2.IsVisible = true;

                }

            };
            sceltaPromemoria2Frame.GestureRecognizers.Add(panelPromemoria2Tap);

            // Same focus-loss rule as slot 1: only the transition to not focused saves and enables
            // reminder 2.
            timePickerPromemoria2.PropertyChanged += (sender, e) =>
            {

                if (e.PropertyName == VisualElement.IsFocusedProperty.PropertyName)
                {

                    if (!timePickerPromemoria2.IsFocused)
                    {

                        sceltaPromemoria2Label.Text = timePickerPromemoria2.Time.Hours.ToString("00") + ":" + timePickerPromemoria2.Time.Minutes.ToString("00");

                        panelSceltaPromemoria2.IsVisible = false;
                        sceltaPromemoria2Frame.@class = new List<string>() { "evidenziato" };
                        sceltaPromemoria2Label.@class = new List<string>() { "evidenziato" };
                        iconDropDownPromemoria2.Source = "more2xblack.png";
                        DependencyService.Get<IGetVariables>().SaveVariable("ts2Hours", timePickerPromemoria2.Time.Hours.ToString());
                        DependencyService.Get<IGetVariables>().SaveVariable("ts2Minutes", timePickerPromemoria2.Time.Minutes.ToString());
                        DependencyService.Get<IGetVariables>().SaveVariable("remaider2", "True");
                        // Reload index 2 selects this slot; the call is not awaited.
                        App.RicaricaPromemoria(2).GetAwaiter();

                    }

                }

            };

            // Disables reminder 2 by flag only; its stored time is kept.
            TapGestureRecognizer offPromemoria2Tap = new TapGestureRecognizer();
            offPromemoria2Tap.Tapped += (s, e) =>
            {

                sceltaPromemoria2Label.Text = HeartRatePlusII.Resources.AppResource.String82;
                panelSceltaPromemoria2.IsVisible = false;
                sceltaPromemoria2Frame.@class = new List<string>() { "evidenziato" };
                sceltaPromemoria2Label.@class = new List<string>() { "evidenziato" };
                iconDropDownPromemoria2.Source = "more2xblack.png";
                DependencyService.Get<IGetVariables>().SaveVariable("remaider2", "False");
                App.RicaricaPromemoria(2).GetAwaiter();

            };
            offPromemoria2.GestureRecognizers.Add(offPromemoria2Tap);


            // Slot 3 repeats the same pattern with "ts3" and "remaider3" keys and reload index 3.
            TapGestureRecognizer panelPromemoria3Tap = new TapGestureRecognizer();

            panelPromemoria3Tap.Tapped += (s, e) =>
            {

                if (panelSceltaPromemoria3.IsVisible)
                {

                    panelSceltaPromemoria3.IsVisible = false;
                    sceltaPromemoria3Frame.@class = new List<string>() { "evidenziato" };
                    sceltaPromemoria3Label.@class = new List<string>() { "evidenziato" };
                    iconDropDownPromemoria3.Source = "more2xblack.png";

                }
                else
                {

                    sceltaPromemoria3Frame.@class = new List<string>() { "nonEvidenziato" };
                    sceltaPromemoria3Label.@class = new List<string>() { "nonEvidenziato" };
                    iconDropDownPromemoria3.Source = "less2xwhite.png";
                    panelSceltaPromemoria3.IsVisible = true;

                }

            };
            sceltaPromemoria3Frame.GestureRecognizers.Add(panelPromemoria3Tap);

            // Saves and enables reminder 3 only when its picker loses focus.
            timePickerPromemoria3.PropertyChanged += (sender, e) =>
            {

                if (e.PropertyName == VisualElement.IsFocusedProperty.PropertyName)
                {

                    if (!timePickerPromemoria3.IsFocused)
                    {

                        sceltaPromemoria3Label.Text = timePickerPromemoria3.Time.Hours.ToString("00") + ":" + timePickerPromemoria3.Time.Minutes.ToString("00");

                        panelSceltaPromemoria3.IsVisible = false;
                        sceltaPromemoria3Frame.@class = new List<string>() { "evidenziato" };
                        sceltaPromemoria3Label.@class = new List<string>() { "evidenziato" };
                        iconDropDownPromemoria3.Source = "more2xblack.png";
                        DependencyService.Get<IGetVariables>().SaveVariable("ts3Hours", timePickerPromemoria3.Time.Hours.ToString());
                        DependencyService.Get<IGetVariables>().SaveVariable("ts3Minutes", timePickerPromemoria3.Time.Minutes.ToString());
                        DependencyService.Get<IGetVariables>().SaveVariable("remaider3", "True");
                        // Reload index 3 selects this slot; the call is not awaited.
                        App.RicaricaPromemoria(3).GetAwaiter();

                    }

                }

            };

            // Disables reminder 3 by flag only; its stored time is kept.
            TapGestureRecognizer offPromemoria3Tap = new TapGestureRecognizer();
            offPromemoria3Tap.Tapped += (s, e) =>
            {

                sceltaPromemoria3Label.Text = HeartRatePlusII.Resources.AppResource.String82;
                panelSceltaPromemoria3.IsVisible = false;
                sceltaPromemoria3Frame.@class = new List<string>() { "evidenziato" };
                sceltaPromemoria3Label.@class = new List<string>() { "evidenziato" };
                iconDropDownPromemoria3.Source = "more2xblack.png";
                DependencyService.Get<IGetVariables>().SaveVariable("remaider3", "False");
                App.RicaricaPromemoria(3).GetAwaiter();

            };
            offPromemoria3.GestureRecognizers.Add(offPromemoria3Tap);


        }

        /// <summary>
        /// Builds a fresh AbsoluteLayout on each call and finally replaces the page Content. It
        /// reloads all three slots from storage and places the XAML-defined content inside a new
        /// frame.
        /// </summary>
        private void DrawPage()
        {

            Xamarin.Forms.AbsoluteLayout absoluteLayout = new Xamarin.Forms.AbsoluteLayout { Padding = new Xamarin.Forms.Thickness(10, 14, 10, 10), Margin = new Xamarin.Forms.Thickness(0, 0, 0, 0) };

            // Android only: a one-pixel top line. Its negative horizontal margins cancel the
            // 10-unit side padding, and its y of -Padding.Top, which is -14, lifts it over the top
            // padding. Width is proportional, so 1 means full width.
            if(Device.RuntimePlatform == "Android")
            {

                Xamarin.Forms.BoxView boxView1 = new Xamarin.Forms.BoxView { StyleClass = new string[] { "lineTopAndroid" }, HeightRequest = 1, Margin = new Xamarin.Forms.Thickness(-10, 0, -10, 0) };
                absoluteLayout.Children.Add(boxView1);
                Xamarin.Forms.AbsoluteLayout.SetLayoutBounds( boxView1, new Xamarin.Forms.Rectangle(0, -absoluteLayout.Padding.Top, 1, 1));
                Xamarin.Forms.AbsoluteLayout.SetLayoutFlags( boxView1, Xamarin.Forms.AbsoluteLayoutFlags.WidthProportional);

            }


            // One list instance is assigned to all six frames and labels, so any change to it
            // would affect every slot.
            List<string> classes;

            classes = new List<string>();
            classes.Add("evidenziato");

            // Convert.ToBoolean accepts "True" and "False" as written by the handlers. Hours and
            // minutes come back as text and are converted to numbers for the TimeSpan.
            reminder1 = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("remaider1"));
            Hours = Convert.ToInt16(DependencyService.Get<IGetVariables>().GetVariable("ts1Hours"));
            Minutes = Convert.ToInt16(DependencyService.Get<IGetVariables>().GetVariable("ts1Minutes"));
            // The picker is set first because the label text below is read back from the picker's
            // Time, not from Hours and Minutes.
            timePickerPromemoria1.Time = new TimeSpan(Hours, Minutes, 0);

            labelPromemoria1.Text = HeartRatePlusII.Resources.AppResource.String87 + " 1:";

            // A disabled slot shows String82 even though its picker still holds the stored time.
            if (reminder1)
                sceltaPromemoria1Label.Text = timePickerPromemoria1.Time.Hours.ToString("00") + ":" + timePickerPromemoria1.Time.Minutes.ToString("00");
            else
                sceltaPromemoria1Label.Text = HeartRatePlusII.Resources.AppResource.String82;

            // Every slot starts collapsed with the "evidenziato" style and "more" icon, matching
            // the state the close handlers restore.
            sceltaPromemoria1Frame.@class = classes;
            sceltaPromemoria1Label.@class = classes;
            iconDropDownPromemoria1.Source = "more2xblack.png";


            reminder2 = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("remaider2"));
            Hours = Convert.ToInt16(DependencyService.Get<IGetVariables>().GetVariable("ts2Hours"));
            Minutes = Convert.ToInt16(DependencyService.Get<IGetVariables>().GetVariable("ts2Minutes"));
            timePickerPromemoria2.Time = new TimeSpan(Hours, Minutes, 0);

            labelPromemoria2.Text = HeartRatePlusII.Resources.AppResource.String87 + " 2:";

            if (reminder2)
                sceltaPromemoria2Label.Text = timePickerPromemoria2.Time.Hours.ToString("00") + ":" + timePickerPromemoria2.Time.Minutes.ToString("00");
            else
                sceltaPromemoria2Label.Text = HeartRatePlusII.Resources.AppResource.String82;

            sceltaPromemoria2Frame.@class = classes;
            sceltaPromemoria2Label.@class = classes;
            iconDropDownPromemoria2.Source = "more2xblack.png";

            // Slot 3 loads the same way; after this, Hours and Minutes hold slot 3's values.
            reminder3 = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("remaider3"));
            Hours = Convert.ToInt16(DependencyService.Get<IGetVariables>().GetVariable("ts3Hours"));
            Minutes = Convert.ToInt16(DependencyService.Get<IGetVariables>().GetVariable("ts3Minutes"));
            timePickerPromemoria3.Time = new TimeSpan(Hours, Minutes, 0);

            labelPromemoria3.Text = HeartRatePlusII.Resources.AppResource.String87 + " 3:";

            if (reminder3)
                sceltaPromemoria3Label.Text = timePickerPromemoria3.Time.Hours.ToString("00") + ":" + timePickerPromemoria3.Time.Minutes.ToString("00");
            else
                sceltaPromemoria3Label.Text = HeartRatePlusII.Resources.AppResource.String82;

            sceltaPromemoria3Frame.@class = classes;
            sceltaPromemoria3Label.@class = classes;
            iconDropDownPromemoria3.Source = "more2xblack.png";

            // The top margin of 7 leaves room for the title, which is drawn over the frame's upper
            // edge.
            frame = new MyFrame { HasShadow = false, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, Margin = new Thickness(0, 7, 0, 0) };
            // contenutoXAML, the page content declared in XAML, is placed into the new frame on
            // each call.
            frame.Content = contenutoXAML;
            absoluteLayout.Children.Add(frame);
            // Proportional width and height of 1 make the frame fill the layout inside its
            // padding.
            Xamarin.Forms.AbsoluteLayout.SetLayoutBounds(frame, new Xamarin.Forms.Rectangle(0, 0, 1, 1));
            Xamarin.Forms.AbsoluteLayout.SetLayoutFlags(frame, Xamarin.Forms.AbsoluteLayoutFlags.WidthProportional | Xamarin.Forms.AbsoluteLayoutFlags.HeightProportional);


            // The title is added after the frame so it is drawn on top of the frame's border.
            Label title = new Label { StyleClass = new string[] { "FrameTitle", "sfondoLabelSezione" }, FontSize = Device.GetNamedSize( NamedSize.Medium, typeof(Label)) };
            title.Text = " " + HeartRatePlusII.Resources.AppResource.String3 + " > " + HeartRatePlusII.Resources.AppResource.String50 + " ";
            absoluteLayout.Children.Add(title);
            // Android shifts the title a further 4 units up.
            double paddingAndroid = 0;

            if (Device.RuntimePlatform == "Android")
            {

                paddingAndroid = -4;

            }

            // y = -14 - 7 + FontSize + paddingAndroid. For example, with FontSize 16 on Android, y
            // = -14 - 7 + 16 - 4 = -9. Width and Height are read from the label before it has been
            // laid out.
            Xamarin.Forms.AbsoluteLayout.SetLayoutBounds(title, new Xamarin.Forms.Rectangle(10, -absoluteLayout.Padding.Top - (frame.Margin.Top) + (title.FontSize) + paddingAndroid, title.Width, title.Height));

            // Replacing Content discards the layout built on any earlier showing.
            this.Content = absoluteLayout;


        }

        protected override void OnAppearing()
        {

            // Running on each appearance reloads stored settings and picks up changes made while
            // the page was hidden. DrawPage must come first because it creates the frame used
            // below.
            DrawPage();

            // Outside Android, the frame border takes the color from
            // App.CombinazioneScelta.Cornici; on Android the border color is left unset.
            if(Device.RuntimePlatform != "Android")
                frame.BorderColor = App.CombinazioneScelta.Cornici;

            App.SetStatusBar();

        }


    }
}

/*
 * Builds the whole content of MainPage in code: three bordered frames stacked in an
 * AbsoluteLayout, each with a title label sitting on its top border, and four full-page overlays
 * (two sensor warnings, a purchase offer and an intro page) added last so they draw above
 * everything else. Frame heights are percentages of a usable height derived from App.ScreenHeight,
 * and most sizes and positions are absolute values worked out from those heights and
 * App.ScreenWidth. Controls that other code drives, such as the start label, heart images, score
 * and time labels, guide labels and popups, are stored in fields of the partial class. DrawPage
 * also wires the tap that starts or stops the exercise and the swipes that move the carousel, and
 * it finishes by setting the layout as the page Content.
 */
using System;
using System.Threading.Tasks;
using HeartRatePlusII.Resources;
using Xamarin.Forms;

namespace HeartRatePlusII {
    public partial class MainPage : ContentPage {
        //Disegna pagina iniziale
        void DrawPage() {
            // One margin value serves both the vertical gap between frames and part of the height
            // taken off the screen height below.
            int margin = 16;
            // Usable height shared by all frames: the screen height minus two margins and 20 more.
            // For example, a screen height of 800 gives 800 - 52 = 748 before the platform trim
            // below.
            double frameHeight = App.ScreenHeight - ((2 * margin) + 20);
            // The medium font size stands in for a title label's height. Half of it is taken off
            // each title's Y so the title is centred on its frame's top border.
            double labelHeight = Device.GetNamedSize(NamedSize.Medium, typeof(Label));

            this.layoutAbs = new AbsoluteLayout() {
                Margin = new Thickness(0, 0, 0, 0),
            };

            // Android and devices reported as iPhone X lose 50 more units, other iOS devices 20.
            // Continuing the example, Android gives 748 - 50 = 698.
            if (Device.RuntimePlatform == Device.Android) {
                frameHeight = frameHeight - 50;
            } else {
                if (DependencyService.Get<IGetVariables>().IsIphoneXDevices()) {
                    frameHeight = frameHeight - 50;
                } else {
                    frameHeight = frameHeight - 20;
                }
            }

            // The padding applied here is read back when the Android top line is placed, so it has
            // to be set before that.
            layoutAbs.Padding = App.layoutPagina();
            double startFrameY = 0;

            //Creazione bordo iniziale
            if (Device.RuntimePlatform == Device.Android) {
                Xamarin.Forms.BoxView boxViewLine = new Xamarin.Forms.BoxView() {
                    StyleClass = new[] { "lineTopAndroid" },
                    HeightRequest = 1,
                    Margin = new Thickness(-10, 0, -10, 0),
                };
                this.layoutAbs.Children.Add(boxViewLine);
                // Y is the negative top padding, which moves the line up to the layout's outer
                // edge. Only the width is proportional, so the line spans the full width and stays
                // 1 unit tall.
                AbsoluteLayout.SetLayoutBounds(boxViewLine, new Rectangle(0, -layoutAbs.Padding.Top, 1, 1));
                AbsoluteLayout.SetLayoutFlags(boxViewLine, AbsoluteLayoutFlags.WidthProportional);
            }

            // On Android every frame title and the score, time and sensor-icon row move up 4
            // units. Elsewhere the offset is 0.
            var spaziaturaTuttiFrame = 0.0;
            if (Device.RuntimePlatform == Device.Android) {
                spaziaturaTuttiFrame = -4;
            }

            // The 10 units of top and bottom padding are the reason the header grid's row is 20
            // shorter than this frame.
            this.StartFrame = new MyFrame() {
                BorderColor = App.CombinazioneScelta.Cornici,
                HasShadow = false,
                Margin = new Thickness(0, 0, 0, 0),
                VerticalOptions = LayoutOptions.Start,
                Padding = new Thickness(0, 10, 0, 10),
            };

            var altezzaTopFrame = 14;
            // Top frame height is 14% of the usable height. With 698 that is 97.72.
            double startFrameHeight = altezzaTopFrame * frameHeight / 100;
            // Only the width is proportional (the full layout width), so Y and height are absolute
            // units.
            AbsoluteLayout.SetLayoutBounds(this.StartFrame, new Rectangle(0, startFrameY, 1, startFrameHeight));
            AbsoluteLayout.SetLayoutFlags(this.StartFrame, AbsoluteLayoutFlags.WidthProportional);

            // Label titolo finestra in alto
            Label startFrameTitle = new Label() {
                StyleClass = new[] { "FrameTitle" },
                Text = " " + AppResource.String9 + " ",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                Margin = new Thickness(10, 0, 0, 0),
            };
            // Width and Height are read before any layout pass, so they still hold the unmeasured
            // default of -1, which is the same value as AbsoluteLayout.AutoSize. The label
            // therefore sizes to its text.
            AbsoluteLayout.SetLayoutBounds(startFrameTitle, new Rectangle(0, (startFrameY - (labelHeight / 2)) + spaziaturaTuttiFrame, startFrameTitle.Width, startFrameTitle.Height));

            // Three fixed columns split the screen width minus 40 into 43%, 14% and 43%. For
            // example, a width of 400 gives 360, split as 154.8, 50.4 and 154.8. The single row
            // matches the top frame's inner height.
            Grid headerPage = new Grid {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                IsClippedToBounds = false, //Serve per l'ombreggiatura dei pulsanti
                BackgroundColor = Color.Transparent,
                ColumnSpacing = 0,
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(0, 0, 0, 0),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(43 * (App.ScreenWidth - 40) / 100, GridUnitType.Absolute)},
                    new ColumnDefinition { Width = new GridLength(14 * (App.ScreenWidth - 40) / 100, GridUnitType.Absolute)},
                    new ColumnDefinition { Width = new GridLength(43 * (App.ScreenWidth - 40) / 100, GridUnitType.Absolute)},
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength((startFrameHeight - 20), GridUnitType.Absolute)},
                }
            };


            // The start/stop text goes in the left column. The centre column holds the heart
            // images and the right column holds the pulse plot.
            this.Start = new Label() {
                StyleClass = new[] { "LabelStartStop" },
                Text = AppResource.String18 + "...",
                VerticalOptions = LayoutOptions.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            };

            headerPage.Children.Add(this.Start, 0, 0);

            // The static heart image is 6 by 6 in the centre column.
            this.imgHeart = new Image { Source = "Heart1.png", HeightRequest = 6, WidthRequest = 6, Margin = new Thickness(0, 0, 0, 0) };

            // This second heart uses the same image and cell but starts hidden. It is added to the
            // grid after the pulse frame, so when shown it draws above the static heart.
            this.imgHeartMoving = new Image { Source = "Heart1.png", HeightRequest = 6, WidthRequest = 6, Margin = new Thickness(0, 0, 0, 0), IsVisible = false };

            headerPage.Children.Add(this.imgHeart, 1, 0);

            // The frame only adds a border around PlotBattiti and leaves no padding, so the plot
            // fills the right column.
            this.framePulsazioni = new MyFrame() {
                BackgroundColor = Color.Transparent,
                BorderColor = App.CombinazioneScelta.Cornici,
                HasShadow = false,
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(0, 0, 0, 0),
                Content = this.PlotBattiti,
            };

            headerPage.Children.Add(this.framePulsazioni, 2, 0);
            headerPage.Children.Add(this.imgHeartMoving, 1, 0);

            // The finished header grid becomes the top frame's content.
            this.StartFrame.Content = headerPage;

            // FRAME IN MEZZO
            this.MiddleFrame = new MyFrame() {
                BorderColor = App.CombinazioneScelta.Cornici,
                HasShadow = false,
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(5, 5, 5, 5),
            };

            // The middle frame starts one margin below the top frame. Its Y is therefore startFrameY +
            // 16 + startFrameHeight.
            var startOfFrame = startFrameY + margin;
            // The middle frame takes 50% of the usable height, 349 in the running example. It
            // starts at 16 + 97.72 = 113.72.
            var altezzaFrameMAIN = 50;
            double middleFrameHeight = altezzaFrameMAIN * frameHeight / 100;
            AbsoluteLayout.SetLayoutBounds(MiddleFrame, new Rectangle(0, startOfFrame + startFrameHeight, 1, middleFrameHeight));
            AbsoluteLayout.SetLayoutFlags(MiddleFrame, AbsoluteLayoutFlags.WidthProportional);


            // Label titolo finestra main
            labelMiddleFrame = new Label() {
                StyleClass = new[] { "FrameTitle" },
                Text = " " + AppResource.String1 + " ",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                Margin = new Thickness(10, 0, 0, 0),
            };
            // The title is centred on the middle frame's top border, 2 units higher than the top
            // title's rule, plus the Android offset.
            AbsoluteLayout.SetLayoutBounds(labelMiddleFrame, new Rectangle(0, (startOfFrame + startFrameHeight) - (labelHeight / 2) - 2 + spaziaturaTuttiFrame,
                labelMiddleFrame.Width, labelMiddleFrame.Height));


            //Punteggio e timer
            punteggio = new Label() { Text = "", FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };  //Aggiorno il punteggio
            // Score and time share one row at startFrameHeight + 40. That is 24 units below the
            // middle frame's top (startFrameHeight + 16), so the row sits inside that frame. The
            // score's left edge is at 38.
            AbsoluteLayout.SetLayoutBounds(punteggio, new Rectangle(15 + 23, startFrameHeight + (2.5 * margin) + spaziaturaTuttiFrame,
                punteggio.Width, punteggio.Height));

            tempo = new Label() { Text = "", FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) }; //scadenza
            // The time label's left edge is 107 units from the right edge of the screen. It
            // auto-sizes like the titles.
            AbsoluteLayout.SetLayoutBounds(tempo, new Rectangle((App.ScreenWidth - 92) - 15, startFrameHeight + (2.5 * margin) + spaziaturaTuttiFrame,
                tempo.Width, tempo.Height));


            // The icon is square, with its side set to the small font size.
            this.iconaTipoSensore = new Image {  //Icona tipo sensore
                WidthRequest = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HeightRequest = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
            };
            // X is half the screen width minus the icon width, so the icon's right edge lands on
            // the horizontal centre.
            AbsoluteLayout.SetLayoutBounds(this.iconaTipoSensore,
                new Rectangle((App.ScreenWidth / 2) - (this.iconaTipoSensore.WidthRequest),
                    startFrameHeight + (2.5 * margin) + spaziaturaTuttiFrame,
                    this.iconaTipoSensore.WidthRequest, this.iconaTipoSensore.HeightRequest));

            // The default background starts at opacity 0, so it is invisible but already laid out
            // in the cell. Its visibility is changed only through opacity.
            this.CoherenceBackgroundImageDefault = new Image {
                Source = "HeartBackground.png",
                Margin = new Thickness(0, 30, 0, 40),
                Aspect = Aspect.AspectFit,
                Opacity = 0
            };
            // No Source is set on the custom background here. Both backgrounds share the same
            // margins so they line up in the cell.
            this.CoherenceBackgroundImageCustom = new Image { Margin = new Thickness(0, 30, 0, 40), Aspect = Aspect.AspectFit };

            //CAROUSEL
            var myCarousel = new CarouselView.FormsPlugin.Abstractions.CarouselViewControl();
            // The carousel pages are the plot views, in a fixed order. A fourth test plot is
            // appended only when App.viewTestScreen is set.
            var carouselItems = new System.Collections.Generic.List<object>
            {
                PlotCoherence,
                PlotFreqCard,
                PlotCoherenceSpectrum
            };

            if (App.viewTestScreen) {
                carouselItems.Add(PlotTest); //aggiunto il ciclo di test
            }

            myCarousel.Margin = new Thickness(0, 0, 0, 0);
            // With the control disabled, the swipe gesture recognizers on the middle frame below
            // are what change Position.
            myCarousel.IsEnabled = false; //disattivo perchè portava l'indcatore dello swipe a 0 prima di arrivare alla fine
            myCarousel.ItemsSource = carouselItems;
            // The carousel opens on the first plot.
            myCarousel.Position = 0;
            myCarousel.InterPageSpacing = 0;
            myCarousel.Orientation = CarouselView.FormsPlugin.Abstractions.CarouselViewOrientation.Horizontal;
            myCarousel.ShowIndicators = true;
            myCarousel.CurrentPageIndicatorTintColor = App.CombinazioneScelta.CurrentCarouselIndicator;
            myCarousel.IndicatorsTintColor = App.CombinazioneScelta.CarouselIndicator;
            myCarousel.ShowArrows = false;
            myCarousel.ArrowsTintColor = App.CombinazioneScelta.CarouselArrow;
            // Arrows are hidden, but their colours are still set from the chosen colour scheme.
            myCarousel.ArrowsTransparency = 1;
            myCarousel.ArrowsBackgroundColor = Xamarin.Forms.Color.Transparent;

            //Per redirectare lo swipe
            myCarousel.PositionSelected += MyCarousel_PositionSelected;


            // All three children share cell 0,0. The custom background is added first, the default
            // background next and the carousel last, so the plots draw over both images.
            var gridMioBody = new Grid {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsClippedToBounds = true, //Serve per l'ombreggiatura dei pulsanti
                BackgroundColor = Color.Transparent,
                ColumnSpacing = 0,
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(5, 5, 5, 0),
            };

            gridMioBody.Children.Add(this.CoherenceBackgroundImageCustom, 0, 0);
            gridMioBody.Children.Add(this.CoherenceBackgroundImageDefault, 0, 0);
            gridMioBody.Children.Add(myCarousel, 0, 0);

            this.MiddleFrame.Content = gridMioBody;

            // FRAME IN BASSO
            this.EndFrame = new MyFrame() {
                BorderColor = App.CombinazioneScelta.Cornici,
                HasShadow = false,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(5, 5, 5, 0),
            };

            // The bottom frame starts one margin below the middle frame. In the example that is 16
            // + 97.72 + 349 + 16 = 478.72.
            var startOfEndFrame = (startOfFrame + startFrameHeight + middleFrameHeight + margin);

            var altezzaBottomFrame = 26;
            // The bottom frame takes 26% of the usable height, 181.48 in the example. The three
            // percentages add up to 90%, and the rest goes to the margins.
            double endFrameHeight = altezzaBottomFrame * frameHeight / 100;
            // This width is split 5/90/5 into the bottom grid's columns.
            double widthButton = App.ScreenWidth - 40;

            // Ypos is the same value as startOfEndFrame. Xpos is 40 plus the width of the bottom
            // grid's first column: for a screen width of 400 that is 40 + 18 = 58.
            Ypos = startOfFrame + startFrameHeight + middleFrameHeight + margin;
            Xpos = 40 + (5 * (App.ScreenWidth - 40) / 100);

            // The bottom frame is full width with an absolute height. It is placed at
            // startOfEndFrame.
            AbsoluteLayout.SetLayoutBounds(EndFrame, new Rectangle(0, startOfEndFrame, 1, endFrameHeight));
            AbsoluteLayout.SetLayoutFlags(EndFrame, AbsoluteLayoutFlags.WidthProportional);

            // Label titolo finestra finale/basso
            Label labelEndFrame = new Label() {
                StyleClass = new[] { "FrameTitle" },
                Text = " " + AppResource.String17 + " ",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                Margin = new Thickness(10, 0, 0, 0),
            };
            // The bottom title follows the same border-centring rule as the middle title.
            AbsoluteLayout.SetLayoutBounds(labelEndFrame, new Rectangle(0, (startOfEndFrame) - (labelHeight / 2) - 2 + spaziaturaTuttiFrame,
                labelEndFrame.Width, labelEndFrame.Height));


            // This grid has three rows and three columns. The breathing area fills the centre
            // cell, the speed buttons overlay the edges and the guide texts run along the bottom
            // row.
            var gridEndFrame = new Grid {
                HorizontalOptions = LayoutOptions.Center,
                IsClippedToBounds = true, //Serve per l'ombreggiatura dei pulsanti
                BackgroundColor = Color.Transparent,
                RowSpacing = 0,
                ColumnSpacing = 0,
                Padding = new Thickness(0, 0, 5, 0),
            };

            gridEndFrame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35, GridUnitType.Absolute) });
            // The centre row gets whatever the two 35-unit rows leave, so the rows add up to
            // endFrameHeight. In the example that is 181.48 - 70 = 111.48. An endFrameHeight under
            // 70 makes this length negative.
            gridEndFrame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(endFrameHeight - 70, GridUnitType.Absolute) });
            gridEndFrame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35, GridUnitType.Absolute) });

            // This stores the fixed row height used just above. Keep it equal to those 35s.
            gridEndHeightRow = 35;

            gridEndFrame.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5 * widthButton / 100, GridUnitType.Absolute) });
            gridEndFrame.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90 * widthButton / 100, GridUnitType.Absolute) });
            gridEndFrame.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5 * widthButton / 100, GridUnitType.Absolute) });

            // The slower button is the left one, fixed at 40 wide. Its click handler is attached
            // right after.
            this.buttonMeno = new Button() {
                ImageSource = "Slower.png",
                StyleClass = new[] { "ButtonTempoRespiro" },
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(0, 0, 0, 0),
                MinimumWidthRequest = 40,
                WidthRequest = 40,
            };
            buttonMeno.Clicked += ButtonMeno_Clicked;


            this.buttonPiu = new Button() {
                ImageSource = "Faster.png",
                StyleClass = new[] { "ButtonTempoRespiro" },
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(0, 0, 0, 0),
                MinimumWidthRequest = 40,
                WidthRequest = 40,
            };
            buttonPiu.Clicked += ButtonPiu_Clicked;

            // The label reads the selected breathing type's name and the cycle length in seconds
            // once, at build time. For example, a cycle of 6 gives "Name : 6 s".
            this.tipoCicloRespiratorio = new Label() {
                Text = App.tipoRespoiroSelezionato.Name + " : " + App.secCicoloRespiro + " s",
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
            };


            // The four guide labels carry the "guidaLabel" class in a mutable list. The start/stop
            // tap removes "guidaLabelInCorso" from each of these lists to clear any highlight.
            this.guidaInspira = new Label() { @class = new System.Collections.Generic.List<string> { "guidaLabel" }, Text = AppResource.String31, HorizontalOptions = LayoutOptions.CenterAndExpand, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
            this.guidaTrattieni1 = new Label() { @class = new System.Collections.Generic.List<string> { "guidaLabel" }, Text = AppResource.String32, HorizontalOptions = LayoutOptions.CenterAndExpand, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
            this.guidaEspira = new Label() { @class = new System.Collections.Generic.List<string> { "guidaLabel" }, Text = AppResource.String33, HorizontalOptions = LayoutOptions.CenterAndExpand, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
            this.guidaTrattieni2 = new Label() { @class = new System.Collections.Generic.List<string> { "guidaLabel" }, Text = AppResource.String32, HorizontalOptions = LayoutOptions.CenterAndExpand, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };


            this.testiGuidaRespiro = new ContentView() {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Center,
            };

            // No column definitions are given, so adding children at columns 0 to 3 creates four
            // columns in a single row. The guide steps appear left to right.
            Grid gridTestiGuida = new Grid {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };

            gridTestiGuida.Children.Add(this.guidaInspira, 0, 0);
            gridTestiGuida.Children.Add(this.guidaTrattieni1, 1, 0);
            gridTestiGuida.Children.Add(this.guidaEspira, 2, 0);
            gridTestiGuida.Children.Add(this.guidaTrattieni2, 3, 0);


            this.testiGuidaRespiro.Content = gridTestiGuida;

            // The cycle label goes in the top centre cell and the breathing area in the middle
            // centre cell.
            gridEndFrame.Children.Add(this.tipoCicloRespiratorio, 1, 0);
            gridEndFrame.Children.Add(this.AreaRespiro, 1, 1);
            // The slower button spans columns 0 and 1 and rows 0 and 1, and is aligned to the
            // start. It is added after the centre children, so it draws over them on the left.
            gridEndFrame.Children.Add(this.buttonMeno, 0, 0);
            Grid.SetColumnSpan(this.buttonMeno, 2);
            Grid.SetRowSpan(this.buttonMeno, 2);

            // The faster button spans columns 1 and 2 and rows 0 and 1, and is aligned to the end,
            // so it covers the right edge.
            gridEndFrame.Children.Add(this.buttonPiu, 1, 0);
            Grid.SetColumnSpan(this.buttonPiu, 2);
            Grid.SetRowSpan(this.buttonPiu, 2);

            // The guide text row uses the bottom 35-unit row across all three columns.
            gridEndFrame.Children.Add(this.testiGuidaRespiro, 0, 2);
            Grid.SetColumnSpan(this.testiGuidaRespiro, 3);

            this.EndFrame.Content = gridEndFrame;

            // Hidden overlay for the camera warning. FromRgba takes 0–255 values here, so an alpha
            // of 200 gives a dark, partly see-through layer. The negative margins stretch it past
            // the layout padding.
            this.popUpAssenzaBattitoCamera = new ContentView {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(30, 30, 30, 200),
                Margin = new Thickness(-10, -10, -10, 0),
            };
            AbsoluteLayout.SetLayoutBounds(this.popUpAssenzaBattitoCamera, new Rectangle(0, (0 - (labelHeight / 2)) - 2, 1, 1));
            // With AbsoluteLayoutFlags.All, the width and height of 1 mean the full size of the
            // layout.
            AbsoluteLayout.SetLayoutFlags(this.popUpAssenzaBattitoCamera, AbsoluteLayoutFlags.All);

            var panelTuttiWarning = new StackLayout {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            // The layout has a 50-unit header row, three auto rows and a 50-unit footer row, over
            // two equal star columns. Only row 1 splits the columns, with text on the left and the
            // image on the right.
            Grid gridWarningContent = new Grid {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                IsClippedToBounds = false, //Serve per l'ombreggiatura dei pulsanti
                BackgroundColor = Color.Transparent,
                ColumnSpacing = 1,
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(0, 0, 0, 0),
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute)},
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute)},
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)},
                },
            };

            string header0 = AppResource.String52;
            string text0 = AppResource.String53;
            string text0A = AppResource.String54;
            string text0B = AppResource.String55;
            string footer0 = AppResource.String56;

            string personImageName = "HowToHold.png";

            var header = new Label() { Text = header0, TextColor = App.CombinazioneScelta.TestoStartStop, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center };
            var text = new Label() { Text = text0, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center };
            var textA = new Label() { Text = text0A, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center };
            var textB = new Label() { Text = text0B, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Start };
            var footer = new Label() { Text = footer0, TextColor = App.CombinazioneScelta.TestoStartStop, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center };
            var iconaPerson = new Image { Source = personImageName };

            gridWarningContent.Children.Add(header, 0, 0);
            Grid.SetColumnSpan(header, 2);
            gridWarningContent.Children.Add(text, 0, 1);
            gridWarningContent.Children.Add(iconaPerson, 1, 1);
            gridWarningContent.Children.Add(textA, 0, 2);
            Grid.SetColumnSpan(textA, 2);
            gridWarningContent.Children.Add(textB, 0, 3);
            Grid.SetColumnSpan(textB, 2);
            gridWarningContent.Children.Add(footer, 0, 4);
            Grid.SetColumnSpan(footer, 2);

            // A tap on the overlay only hides it. Nothing else is reset.
            var gestureCancelPopUp = new TapGestureRecognizer();
            gestureCancelPopUp.Tapped += (s, e) => {
                this.popUpAssenzaBattitoCamera.IsVisible = false;
            };
            popUpAssenzaBattitoCamera.GestureRecognizers.Add(gestureCancelPopUp);

            MyFrame inFrame = new MyFrame() {
                BorderColor = App.CombinazioneScelta.Cornici,
                HasShadow = false,
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(10, 10, 10, 10),
                Content = gridWarningContent,
            };
            panelTuttiWarning.Children.Add(inFrame);

            popUpAssenzaBattitoCamera.Content = panelTuttiWarning;

            // The Bluetooth warning repeats the camera overlay's structure and bounds exactly,
            // with different texts and image.
            this.popUpAssenzaBattitoBluetooth = new ContentView {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(30, 30, 30, 200),
                Margin = new Thickness(-10, -10, -10, 0),
            };
            AbsoluteLayout.SetLayoutBounds(this.popUpAssenzaBattitoBluetooth, new Rectangle(0, (0 - (labelHeight / 2)) - 2, 1, 1));
            AbsoluteLayout.SetLayoutFlags(this.popUpAssenzaBattitoBluetooth, AbsoluteLayoutFlags.All);

            var panelTuttiWarningBle = new StackLayout {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            Grid gridWarningContentBle = new Grid {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                IsClippedToBounds = false, //Serve per l'ombreggiatura dei pulsanti
                BackgroundColor = Color.Transparent,
                ColumnSpacing = 1,
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(0, 0, 0, 0),
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute)},
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute)},
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)},
                },
            };

            string header0Ble = AppResource.String52;
            string text0Ble = AppResource.String62;
            string text0BleA = AppResource.String63;
            // The second extra line is an empty string here, so row 3 of this overlay shows no
            // text.
            string text0BleB = "";
            string footer0Ble = AppResource.String56;
            string personImageNameBle = "Bluetooth.png";

            var headerBle = new Label() { Text = header0Ble, TextColor = App.CombinazioneScelta.TestoStartStop, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center };
            var textBle = new Label() { Text = text0Ble, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center };
            var textABle = new Label() { Text = text0BleA, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center };
            var textBBle = new Label() { Text = text0BleB, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Start };
            var footerBle = new Label() { Text = footer0Ble, TextColor = App.CombinazioneScelta.TestoStartStop, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center };
            var iconaPersonBle = new Image { Source = personImageNameBle };

            gridWarningContentBle.Children.Add(headerBle, 0, 0);
            Grid.SetColumnSpan(headerBle, 2);
            gridWarningContentBle.Children.Add(textBle, 0, 1);
            gridWarningContentBle.Children.Add(iconaPersonBle, 1, 1);
            gridWarningContentBle.Children.Add(textABle, 0, 2);
            Grid.SetColumnSpan(textABle, 2);
            gridWarningContentBle.Children.Add(textBBle, 0, 3);
            Grid.SetColumnSpan(textBBle, 2);
            gridWarningContentBle.Children.Add(footerBle, 0, 4);
            Grid.SetColumnSpan(footerBle, 2);

            var gestureCancelPopUpBle = new TapGestureRecognizer();
            gestureCancelPopUpBle.Tapped += (s, e) => {
                this.popUpAssenzaBattitoBluetooth.IsVisible = false;
            };
            popUpAssenzaBattitoBluetooth.GestureRecognizers.Add(gestureCancelPopUpBle);

            MyFrame inFrameBle = new MyFrame() {
                BorderColor = App.CombinazioneScelta.Cornici,
                HasShadow = false,
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(10, 10, 10, 10),
                Content = gridWarningContentBle,
            };
            panelTuttiWarningBle.Children.Add(inFrameBle);

            popUpAssenzaBattitoBluetooth.Content = panelTuttiWarningBle;




            //POP - UP TRY AND BUY - INIZIO
            this.popUpTryAndBuy = new ContentView {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(30, 30, 30, 245),
                Margin = new Thickness(-10, -10, -10, 0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            AbsoluteLayout.SetLayoutBounds(this.popUpTryAndBuy, new Rectangle(0, (0 - (labelHeight / 2)) - 2, 1, 1));
            AbsoluteLayout.SetLayoutFlags(this.popUpTryAndBuy, AbsoluteLayoutFlags.All);

            var popTryAndBuyWebView = new WebView {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            // The file name defaults to the English page, so any language other than it, en, fr or
            // es falls back to English. For example, a culture of "de" keeps ProInApp_en.html.
            var assetFolder = DependencyService.Get<IGetVariables>().GetBaseResourcesFolder();
            //Nome del file da chiamare della versione corrente (It, En, Fr, Es)
            var filePopUpPath = "PopUpTryAndBuy/ProInApp_en.html";
            // completePath is a field, not a local. It is overwritten again in the intro section,
            // so after DrawPage returns it holds the intro page's path.
            completePath = System.IO.Path.Combine(assetFolder, filePopUpPath);
            var currentLanguage = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

            if (currentLanguage == "it") {
                filePopUpPath = "PopUpTryAndBuy/ProInApp_it.html";
                completePath = System.IO.Path.Combine(assetFolder, filePopUpPath);
            }
            else if (currentLanguage == "en") {
                filePopUpPath = "PopUpTryAndBuy/ProInApp_en.html";
                completePath = System.IO.Path.Combine(assetFolder, filePopUpPath);
            }
            else if (currentLanguage == "fr") {
                filePopUpPath = "PopUpTryAndBuy/ProInApp_fr.html";
                completePath = System.IO.Path.Combine(assetFolder, filePopUpPath);
            }
            else if (currentLanguage == "es") {
                filePopUpPath = "PopUpTryAndBuy/ProInApp_es.html";
                completePath = System.IO.Path.Combine(assetFolder, filePopUpPath);
            }

            // GetHtmlPage gets the relative asset path on Android and the full path under the
            // resource folder elsewhere. BaseUrl points at the matching folder, so relative links
            // in the HTML resolve next to the page.
            var html1 = new HtmlWebViewSource();

            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android) {
                html1.BaseUrl = "file:///android_asset/PopUpTryAndBuy/";
                html1.Html = DependencyService.Get<IGetVariables>().GetHtmlPage(filePopUpPath);
            }
            else {
                html1.BaseUrl = System.IO.Path.Combine(assetFolder, ("PopUpTryAndBuy"));
                html1.Html = DependencyService.Get<IGetVariables>().GetHtmlPage(completePath);
            } //Fine IOS

            popTryAndBuyWebView.Source = html1;

            // The web page frame is capped at 90% of the usable height. The close and purchase row
            // goes below it.
            MyFrame popTryAndBuyFrame = new MyFrame {
                HeightRequest = 90 * frameHeight / 100,
                VerticalOptions = LayoutOptions.StartAndExpand,
                BorderColor = Color.Gray,
                BackgroundColor = Color.FromRgb(30, 30, 30),
                HasShadow = false,
                Margin = new Thickness(10, 50, 10, 0),
                Padding = new Thickness(10, 10, 10, 10),
            };

            // One 60-unit row. Without column definitions, adding children at columns 0 and 1 puts
            // the close area and the purchase area side by side.
            Grid popTryAndBuyGridChiudi = new Grid {
                VerticalOptions = LayoutOptions.EndAndExpand,
            };

            var cancelPopUpTryAndBuy = new ContentView {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            var cancelPopUpTryAndBuylabel = new Label {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = AppResource.String58,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
            };

            // Close only hides this overlay.
            var gestureCancelPopUp2 = new TapGestureRecognizer();
            gestureCancelPopUp2.Tapped += (s, e) => {
                this.popUpTryAndBuy.IsVisible = false;
            };
            cancelPopUpTryAndBuy.GestureRecognizers.Add(gestureCancelPopUp2);

            cancelPopUpTryAndBuy.Content = cancelPopUpTryAndBuylabel;

            popTryAndBuyGridChiudi.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60, GridUnitType.Absolute) });
            popTryAndBuyGridChiudi.Children.Add(cancelPopUpTryAndBuy, 0, 0);

            var InAppPurchase = new ContentView {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            var inApplabel = new Label {
                StyleClass = new[] { "evidenziato" },
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = AppResource.String70,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
            };
            // This pushes the InApp page without awaiting the navigation. It does not change this
            // overlay's visibility, unlike the intro's purchase tap, which hides the intro first.
            var gestureInApp2 = new TapGestureRecognizer();
            gestureInApp2.Tapped += (s, e) => {
                var newPopUpPage = new InApp();
                Navigation.PushAsync(newPopUpPage);
            };
            InAppPurchase.GestureRecognizers.Add(gestureInApp2);

            InAppPurchase.Content = inApplabel;


            popTryAndBuyGridChiudi.Children.Add(InAppPurchase, 1, 0);

            // The stack holds the web page panel on top and the close/purchase row underneath.
            var stackPopUpTryAndBuy = new StackLayout {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromRgb(30, 30, 30)
            };

            popTryAndBuyFrame.Content = popTryAndBuyWebView;

            var contTryPanel = new StackLayout {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
            };
            contTryPanel.Children.Add(popTryAndBuyFrame);

            stackPopUpTryAndBuy.Children.Add(contTryPanel);
            stackPopUpTryAndBuy.Children.Add(popTryAndBuyGridChiudi);

            popUpTryAndBuy.Content = stackPopUpTryAndBuy;


            //POP-UP-TRY-AND-BUY - FINE-


            //POP - UP PRIMA VOLTA INIZIO
            this.popUpIntro = new ContentView {
                IsVisible = true,
                BackgroundColor = Color.FromRgba(30, 30, 30, 245),
                Margin = new Thickness(-10, -10, -10, 0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            AbsoluteLayout.SetLayoutBounds(this.popUpIntro, new Rectangle(0, (0 - (labelHeight / 2)) - 2, 1, 1));
            AbsoluteLayout.SetLayoutFlags(this.popUpIntro, AbsoluteLayoutFlags.All);

            var popUpIntroWebView = new WebView {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromRgb(30, 30, 30)
            };

            // The intro page is chosen by the same rules as the purchase page, with the same
            // English default, using a switch on the culture code found earlier.
            assetFolder = DependencyService.Get<IGetVariables>().GetBaseResourcesFolder();
            //Nome del file da chiamare della versione corrente (It, En, Fr, Es)

            switch (currentLanguage) {
            case "it":
                filePopUpPath = "PopUpIntro/Intro_it.html";
                completePath = System.IO.Path.Combine(assetFolder, filePopUpPath);
                break;
            case "en":
                filePopUpPath = "PopUpIntro/Intro_en.html";
                completePath = System.IO.Path.Combine(assetFolder, filePopUpPath);
                break;
            case "fr":
                filePopUpPath = "PopUpIntro/Intro_fr.html";
                completePath = System.IO.Path.Combine(assetFolder, filePopUpPath);
                break;
            case "es":
                filePopUpPath = "PopUpIntro/Intro_es.html";
                completePath = System.IO.Path.Combine(assetFolder, filePopUpPath);
                break;
            default:
                filePopUpPath = "PopUpIntro/Intro_en.html";
                completePath = System.IO.Path.Combine(assetFolder, filePopUpPath);
                break;
            }

            // This uses the same platform split as html1, with the PopUpIntro folder as the base.
            var html2 = new HtmlWebViewSource();


            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android) {
                html2.BaseUrl = "file:///android_asset/PopUpIntro/";
                html2.Html = DependencyService.Get<IGetVariables>().GetHtmlPage(filePopUpPath);
            }
            else {
                html2.BaseUrl = System.IO.Path.Combine(assetFolder, ("PopUpIntro"));
                html2.Html = DependencyService.Get<IGetVariables>().GetHtmlPage(completePath);
            } //Fine IOS

            popUpIntroWebView.Source = html2;

            var popUpIntroFrame = new MyFrame {
                HeightRequest = 90 * frameHeight / 100,
                VerticalOptions = LayoutOptions.StartAndExpand,
                BorderColor = Color.Gray,
                BackgroundColor = Color.FromRgb(30, 30, 30),
                HasShadow = false,
                Margin = new Thickness(10, 40, 10, 0),
                Padding = new Thickness(10, 10, 10, 10),
            };

            // Row 0 holds the "don't show again" row across both columns. Row 1 holds close on the
            // left and purchase on the right.
            var popUpIntroGridBottom = new Grid {
                VerticalOptions = LayoutOptions.EndAndExpand,
                ColumnSpacing = 0,
            };

            popUpIntroGridBottom.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60, GridUnitType.Absolute) });
            popUpIntroGridBottom.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60, GridUnitType.Absolute) });

            var popUpIntroGridChiudi = new Grid {
                VerticalOptions = LayoutOptions.EndAndExpand,
                ColumnSpacing = 0,
            };

            // A 60-unit row for the checkbox and its text, then a 1-unit row for the separator
            // line. The first column is sized to the checkbox.
            popUpIntroGridChiudi.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60, GridUnitType.Absolute) });
            popUpIntroGridChiudi.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) });
            popUpIntroGridChiudi.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            popUpIntroGridChiudi.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var checkBoxNonMostrare = new CheckBox() {
                StyleClass = new[] { "nonEvidenziato" },
                IsChecked = false,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(10, 0, -10, 0),
            };

            var popUpIntroNot = new Xamarin.Forms.Label {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Text = AppResource.String99,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                Margin = new Thickness(8, 0, 0, 0)
            };

            var separator = new BoxView() {
                HeightRequest = 1,
                StyleClass = new[] { "separatoreOrizzontale" }
            };

            // The recognizer sits on the whole row, so tapping the text toggles the checkbox as
            // well.
            var checkBoxTextTap = new TapGestureRecognizer();
            checkBoxTextTap.Tapped += (s, e) => {
                checkBoxNonMostrare.IsChecked = !checkBoxNonMostrare.IsChecked;
            };
            popUpIntroGridChiudi.GestureRecognizers.Add(checkBoxTextTap);

            popUpIntroGridChiudi.Children.Add(checkBoxNonMostrare, 0, 0);
            popUpIntroGridChiudi.Children.Add(popUpIntroNot, 1, 0);
            popUpIntroGridChiudi.Children.Add(separator, 0, 1);
            Grid.SetColumnSpan(separator, 2);

            popUpIntroGridBottom.Children.Add(popUpIntroGridChiudi, 0, 0);
            Grid.SetColumnSpan(popUpIntroGridChiudi, 2);

            var closeButtonIntro = new ContentView {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            var popUpIntroLabelClose = new Label {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = AppResource.String100,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
            };
            closeButtonIntro.Content = popUpIntroLabelClose;

            var gestureClosePopUpIntro = new TapGestureRecognizer();
            gestureClosePopUpIntro.Tapped += (s, e) => {
                // The choice is stored only when the box is ticked. Leaving it unticked keeps
                // whatever value is already stored. The saved "False" is the value read back
                // below.
                if (checkBoxNonMostrare.IsChecked) {
                    DependencyService.Get<IGetVariables>().SaveVariable("VisualizzaPopUpIniziale", "False");
                }
                this.popUpIntro.IsVisible = false;
            };
            closeButtonIntro.GestureRecognizers.Add(gestureClosePopUpIntro);

            popUpIntroGridBottom.Children.Add(closeButtonIntro, 0, 1);

            var blockTapTryAndBuy = new ContentView {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            var popInApp = new Xamarin.Forms.Label {
                StyleClass = new[] { "evidenziato" },
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = AppResource.String98,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };

            // The intro purchase tap applies the same "don't show again" rule as close, hides the
            // intro and then pushes InApp without awaiting.
            var gestureIntroInApp = new TapGestureRecognizer();
            gestureIntroInApp.Tapped += (s, e) => {
                if (checkBoxNonMostrare.IsChecked) {
                    DependencyService.Get<IGetVariables>().SaveVariable("VisualizzaPopUpIniziale", "False");
                }
                this.popUpIntro.IsVisible = false;

                var newPopUpPage = new InApp();
                Navigation.PushAsync(newPopUpPage);
            };
            blockTapTryAndBuy.GestureRecognizers.Add(gestureIntroInApp);

            blockTapTryAndBuy.Content = popInApp;

            popUpIntroGridBottom.Children.Add(blockTapTryAndBuy, 1, 1);

            var popUpIntroStackBottom = new StackLayout {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromRgb(30, 30, 30)
            };

            popUpIntroFrame.Content = popUpIntroWebView;

            var popUpIntroContWidget = new StackLayout {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
            };
            popUpIntroContWidget.Children.Add(popUpIntroFrame);

            popUpIntroStackBottom.Children.Add(popUpIntroContWidget);
            popUpIntroStackBottom.Children.Add(popUpIntroGridBottom);

            popUpIntro.Content = popUpIntroStackBottom;

            // Convert.ToBoolean parses "True"/"False" case-insensitively and returns false for
            // null, so a missing setting hides the intro. Any other stored text throws a
            // FormatException here.
            popUpIntro.IsVisible= Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("VisualizzaPopUpIniziale"));

            //POP - UP PRIMA VOLTA FINE


            //GESTIONE GUIDA BATTITI RESPIRATORI
            //Funzione inserita sul box centrale e in quello finale, segnali l'avvio - il box in mezzo rappresenta il periodo del ciclo respiratorio (n sec)
            var tapStartStop = new TapGestureRecognizer();
            // triggerStartStopEsercizio works as a one-second lock. A tap clears it, and a delayed
            // continuation sets it back after 1000 ms. For example, a second tap 300 ms after the
            // first is ignored.
            tapStartStop.Tapped += (s, e) => {
                if (triggerStartStopEsercizio == true) { //Per evitare problemi di taps durante lo srart/stop
                    triggerStartStopEsercizio = false;
                    this.popUpAssenzaBattitoCamera.IsVisible = false; //Nel caso stesse ancora pappando
            this.popUpAssenzaBattitoBluetooth.IsVisible = false; //Nel caso stesse ancora pappando
            this.popUpTryAndBuy.IsVisible = false; //Nel caso stesse ancora pappando
                    // The counters and guide highlights are reset before StartStopEsercizio runs,
                    // so it starts from zeroed state.
                    contSec = 0;
                    contBattitiPersi = 0;
                    guidaInspira.@class.Remove("guidaLabelInCorso");
                    guidaTrattieni1.@class.Remove("guidaLabelInCorso");
                    guidaEspira.@class.Remove("guidaLabelInCorso");
                    guidaTrattieni2.@class.Remove("guidaLabelInCorso");
                    StartStopEsercizio();
                    // The continuation runs on a thread pool thread and only writes the flag back
                    // to true.
                    Task.Delay(1000).ContinueWith((t) => {
                        triggerStartStopEsercizio = true;
                    });
                }
            };

            // The same recognizer instance is shared by all three frames, so a tap on any of them
            // toggles the exercise.
            this.StartFrame.GestureRecognizers.Add(tapStartStop);
            this.MiddleFrame.GestureRecognizers.Add(tapStartStop);
            this.EndFrame.GestureRecognizers.Add(tapStartStop);


            var swipeSxGesture = new SwipeGestureRecognizer {
                Direction = SwipeDirection.Left
            };
            swipeSxGesture.Swiped += (s, e) => {
                // This must equal the number of items in carouselItems: 3 charts, or 4 when the test
                // plot is added.
                var max = 3; //Grafici
                if (App.viewTestScreen) {
                    max = 4; //Grafici
                }
                // Position can move only up to max - 1. With 3 plots, the valid positions are 0 to
                // 2, and a left swipe at 2 does nothing.
                if (myCarousel.Position < max - 1) {
                    myCarousel.Position += 1;
                }
            };

            this.MiddleFrame.GestureRecognizers.Add(swipeSxGesture);

            var swipeDxGesture = new SwipeGestureRecognizer {
                Direction = SwipeDirection.Right
            };
            swipeDxGesture.Swiped += (s, e) => {
                // A right swipe stops at the first plot, position 0.
                if (myCarousel.Position > 0) {
                    myCarousel.Position -= 1;
                }
            };

            this.MiddleFrame.GestureRecognizers.Add(swipeDxGesture);




            // Children draw in the order they are added. Each title comes after its frame so it
            // covers the border it sits on. The overlays come last, with the intro on top of the
            // others.
            this.layoutAbs.Children.Add(MiddleFrame);
            this.layoutAbs.Children.Add(labelMiddleFrame);
            this.layoutAbs.Children.Add(punteggio);
            this.layoutAbs.Children.Add(tempo);
            this.layoutAbs.Children.Add(iconaTipoSensore);
            this.layoutAbs.Children.Add(EndFrame);
            this.layoutAbs.Children.Add(labelEndFrame);
            this.layoutAbs.Children.Add(this.StartFrame);
            this.layoutAbs.Children.Add(startFrameTitle);
            this.layoutAbs.Children.Add(this.popUpAssenzaBattitoCamera);
            this.layoutAbs.Children.Add(this.popUpAssenzaBattitoBluetooth);
            this.layoutAbs.Children.Add(this.popUpTryAndBuy);
            this.layoutAbs.Children.Add(this.popUpIntro);

            // The page shows nothing built here until this assignment.
            this.Content = layoutAbs;
        }
    }
}

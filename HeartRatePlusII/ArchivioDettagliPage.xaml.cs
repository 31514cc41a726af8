/*
 * Shows one archived recording in detail. It loads a tab-separated .hrp file from the database
 * folder, fills a grid of summary labels, and draws a heart-rate chart and a coherence chart with
 * OxyPlot. The constructor builds the toolbar commands, calls InitPage once to build the widget
 * tree, then calls DrawPage for the named file; later, swipes and deletions move along
 * App.archiveFileList and call DrawPage again. The current name and its path live in static fields
 * that LeggiFile, GeneraFileCSV and the commands all read, so path has to be updated before each
 * DrawPage. The share command turns the loaded recording into a CSV in the cache folder and hands
 * it to the system share sheet.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;

namespace HeartRatePlusII
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ArchivioDettagli : ContentPage
    {
        /// <summary>
        /// Folder, full path and extensionless name of the shown recording. These fields are
        /// static, so every instance of the page shares them. path must always match fileName,
        /// because LeggiFile opens path rather than its own argument.
        /// </summary>
        private static string folder = "";
        private static string path = "";
        private static string fileName = "";

        /// <summary>
        /// Recording most recently read by LeggiFile; DrawPage, GeneraFileCSV and both chart
        /// methods read their values from it.
        /// </summary>
        private HRPFile fileHRP;

        /// <summary>
        /// Axes, model and view of the heart-rate chart. The model and axes are rebuilt on every
        /// draw, while the view is created once in the constructor and placed in the grid by
        /// InitPage.
        /// </summary>
        private static LinearAxis linearAxisXF;
        private static LinearAxis linearAxisYF;
        private static PlotModel modelFreqCard;
        private static PlotView PlotFrqCard;
        /// <summary>
        /// Point buffers for the BPM line and the flat 80 and 60 lines. They are cleared and
        /// refilled on each draw, and DrawCoherence also reuses listPointBanda80.
        /// </summary>
        private static List<DataPoint> listPointFrqCard = new List<DataPoint>();
        private static List<DataPoint> listPointBanda80 = new List<DataPoint>();
        private static List<DataPoint> listPointBanda60 = new List<DataPoint>();

        /// <summary>
        /// Same arrangement for the coherence chart.
        /// </summary>
        private static LinearAxis linearAxisXC;
        private static LinearAxis linearAxisYC;
        private static PlotModel modelCoherence;
        private static PlotView PlotCoherence;
        /// <summary>
        /// Per-frame coherence points and their running average, rebuilt by DrawCoherence.
        /// </summary>
        private static List<DataPoint> listPointCoherence = new List<DataPoint>();
        private static List<DataPoint> listPointAverage = new List<DataPoint>();
        
        /// <summary>
        /// Widgets created by InitPage and written by DrawPage, so they must exist before the first
        /// DrawPage call.
        /// </summary>
        private static AbsoluteLayout layoutAbs;
        private static StackLayout layoutStack;
        private static MyFrame frame;
        private static Label labelFrame;
        private static Label labelDataVal;
        private static Label labelDurataVal;
        private static Label labelBreathTypeVal;
        private static Label labelBreathTnVal;
        private static Label labelScoreValAve;
        private static Label labelScoreValMax;

        private static Grid mainGrid;

        /// <summary>
        /// Name is the recording's file name without the .hrp extension, matched against FileName
        /// in App.archiveFileList.
        /// </summary>
        public ArchivioDettagli(string Name)
        {
            InitializeComponent();
            try
            {
                fileName = Name;

                // Database directory supplied by the platform service registered for
                // IGetVariables.
                folder = DependencyService.Get<IGetVariables>().DirettorioDB;

                path = System.IO.Path.Combine(folder, fileName + ".hrp");
                
                // Initial models only; DrawFreQCardiaca and DrawCoherence replace them with new
                // models each time they draw.
                modelFreqCard = new PlotModel
                {
                    TextColor = App.CombinazioneScelta.Testo.ToOxyColor(),
                    PlotAreaBorderColor = Color.Transparent.ToOxyColor()
                };

                // The views are created here, before InitPage, because InitPage inserts them into
                // the grid; the negative left margin shifts each chart 15 units to the left.
                PlotFrqCard = new PlotView
                {
                    BackgroundColor = App.CombinazioneScelta.Sfondo,
                    IsEnabled = true,
                    Margin = new Thickness(-15, 0, 0, 0)
                };

                modelCoherence = new PlotModel
                {
                    TextColor = App.CombinazioneScelta.Testo.ToOxyColor(),
                    PlotAreaBorderColor = Color.Transparent.ToOxyColor()
                };

                PlotCoherence = new PlotView
                {
                    BackgroundColor = App.CombinazioneScelta.Sfondo,
                    IsEnabled = true,
                    Margin = new Thickness(-15, 0, 0, 0)
                };

                ICommand shareFileCsv = new Command(async (_) =>
                {
                    // The CSV goes to a fixed name in the app cache folder, so each share
                    // overwrites the previous file; it is fully written before the share sheet
                    // opens.
                    var fileNameToSave = System.IO.Path.Combine(FileSystem.CacheDirectory, App.csvFileName);
                    GeneraFileCSV(fileNameToSave);
                    await ShareFileCSV(fileNameToSave);
                });

                // Deletes the shown recording after the user confirms, then shows a neighbouring
                // recording, or closes the page if none is left.
                ICommand deleteFileCommand = new Command(async (_) =>
                {
                  // DisplayAlert returns true only when the accept button (String81) is pressed.
                  if (await DisplayAlert(HeartRatePlusII.Resources.AppResource.String76, HeartRatePlusII.Resources.AppResource.String102, HeartRatePlusII.Resources.AppResource.String81, HeartRatePlusII.Resources.AppResource.String82)==true)
                  {
                    // The index is taken before removal so that the recording which slides into
                    // that slot is shown next. For example, deleting the second of three shows the
                    // former third; deleting the third of three (index 2) leaves two items, and
                    // the index is clamped to 1.
                    int index = App.archiveFileList.FindIndex(x => x.FileName == fileName);

                    App.archiveFileList.RemoveAll(x => x.FileName == fileName);
                    // Besides leaving the in-memory list, the recording's file is removed from
                    // disk.
                    System.IO.File.Delete(path);

                    if (App.archiveFileList.Count > 0)
                    {
                      if (index>= App.archiveFileList.Count)
                      {
                        index = App.archiveFileList.Count - 1;
                      }
                      fileName = App.archiveFileList[index].FileName;
                      // path is recomputed before DrawPage because LeggiFile reads from path, not
                      // from the name it is given.
                      path = System.IO.Path.Combine(folder, fileName + ".hrp");
                      DrawPage(fileName);
                    }
                    else
                    {
                      // With no recordings left, there is nothing to show, so the page is popped.
                      await Navigation.PopAsync();
                    }
                  }
                });

                ToolbarItems.Add(new ToolbarItem
                {
                    IconImageSource = "share.png",
                    Command = shareFileCsv
                }
                );

                ToolbarItems.Add(new ToolbarItem
                {
                    IconImageSource = "delete.png",
                    Command = deleteFileCommand
                }
                );

                // InitPage must run first: DrawPage writes into the labels it creates, and the
                // swipe recognizers below attach to the layoutAbs it builds.
                InitPage();
                
                DrawPage(fileName);

                // Threshold 50 is the minimum swipe distance before Swiped fires; both directions
                // are handled by OnSwiped.
                var swipeRecognizerLeft = new SwipeGestureRecognizer();
                swipeRecognizerLeft.Direction = SwipeDirection.Left;
                swipeRecognizerLeft.Threshold = 50;
                swipeRecognizerLeft.Swiped += OnSwiped;
                layoutAbs.GestureRecognizers.Add(swipeRecognizerLeft);

                var swipeRecognizerRight = new SwipeGestureRecognizer();
                swipeRecognizerRight.Direction = SwipeDirection.Right;
                swipeRecognizerRight.Threshold = 50;
                swipeRecognizerRight.Swiped += OnSwiped;
                layoutAbs.GestureRecognizers.Add(swipeRecognizerRight);
            }
            catch (Exception ex)
            {
                // Any setup error is reported to App Center with its location, and the page stays
                // as far as it was built.
                Crashes.TrackError(ex, new Dictionary<string, string> { { "Message", ex.Message }, { "Where", "ArchivioDettagli ArchivioDettagli" } });
            }
        }

        /// <summary>
        /// A left swipe shows the next recording in App.archiveFileList and a right swipe the
        /// previous one. At either end fileName stays the same, and the current recording is read
        /// and drawn again.
        /// </summary>
        private void OnSwiped(object sender, SwipedEventArgs e)
        {
            switch (e.Direction)
            {
                case SwipeDirection.Left:
                    {
                        int index = App.archiveFileList.FindIndex(x => x.FileName == fileName);
                        if (index < App.archiveFileList.Count - 1)
                        {
                            fileName = App.archiveFileList[index + 1].FileName;
                        }

                        // path must follow fileName before the redraw, since LeggiFile opens path.
                        path = System.IO.Path.Combine(folder, fileName + ".hrp");
                        DrawPage(fileName);
                    }
                    break;
                case SwipeDirection.Right:
                    {
                        int index = App.archiveFileList.FindIndex(x => x.FileName == fileName);
                        if (index > 0)
                        {
                            fileName = App.archiveFileList[index - 1].FileName;
                        }

                        path = System.IO.Path.Combine(folder, fileName + ".hrp");
                        DrawPage(fileName);
                    }
                    break;
            }
        }

        /// <summary>
        /// Opens the platform share sheet for the CSV; any error is reported to App Center rather
        /// than thrown back to the command.
        /// </summary>
        private async Task ShareFileCSV(string fileNameCSV)
        {
            try
            {
                await Share.RequestAsync(new ShareFileRequest
                {
                    Title = "HeartRate+ Coherence PRO",
                    File = new ShareFile(fileNameCSV)
                });
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string> { { "Message", ex.Message }, { "Where", "ArchivioDettagli ShareFileCSV" } });
            }
        }

        /// <summary>
        /// Builds the widget tree once: an AbsoluteLayout holding a frame that wraps a scrollable
        /// grid of five label rows and two chart rows, plus a title label laid over the frame's top
        /// edge. It only creates and places controls; DrawPage supplies every value.
        /// </summary>
        private void InitPage()
        {
            layoutAbs = new AbsoluteLayout
            {
                Padding = new Thickness(10, 14, 10, 10),
                Margin = new Thickness(0,0,0,0)
            };

            // On Android a 1-unit line runs across the top. Its Y of minus the top padding (-14)
            // places it at the layout's top edge, outside the padding, and the -10 side margins
            // stretch it over the 10-unit side padding.
            if (Device.RuntimePlatform == Device.Android)
            {
                BoxView lineGraphTop = new BoxView
                {
                    StyleClass = new List<string> { "lineTopAndroid" },
                    HeightRequest = 1,
                    Margin = new Thickness(-10, 0, -10, 0)
                };

                layoutAbs.Children.Add(lineGraphTop);
                AbsoluteLayout.SetLayoutBounds(lineGraphTop, new Rectangle(0, -layoutAbs.Padding.Top, 1, 1));
                // WidthProportional makes the width of 1 mean the full layout width, while the
                // height of 1 stays an absolute 1 unit.
                AbsoluteLayout.SetLayoutFlags(lineGraphTop, AbsoluteLayoutFlags.WidthProportional);
            }
            
            frame = new MyFrame
            {
                HasShadow = false,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0, 7, 0, 0)
            };

            // Only column 0 (100 units wide) is declared explicitly; value labels are placed in
            // column 1.
            mainGrid = new Grid
            {
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(10, 0, 10, 0)
            };

            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Absolute) });
            
            Label labelData = new Label
            {
                Text = HeartRatePlusII.Resources.AppResource.String44 + " : ",
                StyleClass = new List<string> { "sottoTitolo" },
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                FontSize = 14
            };

            // Rows 0 to 4 are fixed 28-unit text rows: date, duration, breath type, breath
            // structure and score.
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28, GridUnitType.Absolute) });

            labelDataVal = new Label
            {
                StyleClass = new List<string> { "evidenziato" },
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.End,
                FontSize = 14
            };

            // Date caption and value share cell (0,0). The value spans both columns and is
            // end-aligned, so it appears at the right edge while the caption stays at the left.
            mainGrid.Children.Add(labelData, 0, 0);
            mainGrid.Children.Add(labelDataVal, 0, 0);
            Grid.SetColumnSpan(labelDataVal,2);

            Label labelDurata = new Label
            {
                Text = HeartRatePlusII.Resources.AppResource.String45 + " : ",
                StyleClass = new List<string> { "sottoTitolo" },
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                FontSize = 14
            };
            
            labelDurataVal = new Label
            {
                StyleClass = new List<string> { "evidenziato" },
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.End,
                FontSize = 14
            };

            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28, GridUnitType.Absolute) });
            mainGrid.Children.Add(labelDurata, 0, 1);
            mainGrid.Children.Add(labelDurataVal, 1, 1);

            Label labelBreathType = new Label
            {
                Text = HeartRatePlusII.Resources.AppResource.String22 + " : ",
                StyleClass = new List<string> { "sottoTitolo" },
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                FontSize = 14
            };

            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28, GridUnitType.Absolute) });

            labelBreathTypeVal = new Label
            {
                StyleClass = new List<string> { "evidenziato" },
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.End,
                FontSize = 14
            };

            mainGrid.Children.Add(labelBreathType, 0, 2);
            // The caption spans both columns, and its value is added in column 1 over the same
            // row.
            Grid.SetColumnSpan(labelBreathType,2);
            mainGrid.Children.Add(labelBreathTypeVal, 1, 2);

            Label labelStruttura = new Label
            {
                Text = HeartRatePlusII.Resources.AppResource.String93 + " : ",
                StyleClass = new List<string> { "sottoTitolo" },
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                FontSize = 14
            };

            mainGrid.Children.Add(labelStruttura, 0, 3);

            labelBreathTnVal = new Label
            {
                StyleClass = new List<string> { "evidenziato" },
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.End,
                FontSize = 14
            };

            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28, GridUnitType.Absolute) });
            
            mainGrid.Children.Add(labelBreathTnVal, 1, 3);

            Label labelScoreType = new Label
            {
                Text = HeartRatePlusII.Resources.AppResource.String1 + " (" + HeartRatePlusII.Resources.AppResource.String46 + ") : ",
                StyleClass = new List<string> { "sottoTitolo" },
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                FontSize = 14
            };

            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28, GridUnitType.Absolute) });

            // The average score is bold and yellow-green, the same colour as the running-average
            // line on the coherence chart.
            labelScoreValAve = new Label
            {
                StyleClass = new List<string> { "evidenziato" },
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.End,
                FontSize = 14,
                TextColor = Color.YellowGreen,
                FontAttributes = FontAttributes.Bold
            };

            labelScoreValMax = new Label
            {
                StyleClass = new List<string> { "evidenziato" },
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.End,
                FontSize = 14
            };

            mainGrid.Children.Add(labelScoreType, 0, 4);
            Grid.SetColumnSpan(labelScoreType, 2);

            // Average and maximum scores sit side by side at the right of row 4, shown for example
            // as "87%" followed by "/ 95%".
            layoutStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.End
            };
            layoutStack.Children.Add(labelScoreValAve);
            layoutStack.Children.Add(labelScoreValMax);

            mainGrid.Children.Add(layoutStack, 1, 4);
            
            // Each chart row is 22% of App.ScreenHeight; a screen height of 800 gives 176 units.
            double altezzaGrafico = 22 * App.ScreenHeight / 100;

            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(altezzaGrafico, GridUnitType.Absolute) });

            mainGrid.Children.Add(PlotFrqCard, 0, 5);
            Grid.SetColumnSpan(PlotFrqCard, 2);

            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(altezzaGrafico, GridUnitType.Absolute) });

            mainGrid.Children.Add(PlotCoherence, 0, 6);
            Grid.SetColumnSpan(PlotCoherence, 2);
            
            ScrollView scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            scrollView.Content = mainGrid;

            frame.Content = scrollView;

            layoutAbs.Children.Add(frame);
            AbsoluteLayout.SetLayoutBounds(frame, new Rectangle(0, 0, 1, 1));
            // SizeProportional keeps X and Y at an absolute 0 and makes the width and height of 1
            // mean the whole layout, so the frame fills it.
            AbsoluteLayout.SetLayoutFlags(frame, AbsoluteLayoutFlags.SizeProportional);

            // Title overlaid on the frame's top border; DrawPage sets its text for each recording.
            labelFrame = new Label();

            labelFrame.StyleClass = new List<string> { "FrameTitle", "sfondoLabelSezione" };
            labelFrame.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));

            layoutAbs.Children.Add(labelFrame);

            double fattoreCorrettivoPlatform = 0;

            if (Device.RuntimePlatform == Device.Android)
            {
                fattoreCorrettivoPlatform = - 4;
            }

            // Y is -14 (top padding) minus 7 (frame top margin) plus the font size, minus 4 more
            // on Android. For example, font size 18 on Android gives -14 - 7 + 18 - 4 = -7, which
            // places the label just over the border; X is a fixed 10.
            AbsoluteLayout.SetLayoutBounds(labelFrame, new Rectangle(10, -layoutAbs.Padding.Top - frame.Margin.Top + labelFrame.FontSize + fattoreCorrettivoPlatform, labelFrame.Width, labelFrame.Height));

            Content = layoutAbs;
        }

        /// <summary>
        /// Reads the recording from path, then writes the title, the summary labels and both
        /// charts. Each value is parsed on its own, so one bad value shows "ERR" without stopping
        /// the others. The parameter shadows the static field, so callers set the field and path to
        /// the same file first.
        /// </summary>
        private void DrawPage(string fileName)
        {
          // Opening the reader is outside LeggiFile's try, so a file that cannot be opened throws
          // from here to the caller.
          fileHRP = LeggiFile(fileName);

          // The counter is the 1-based position in App.archiveFileList over its length, for
          // example "(2/5)".
          labelFrame.Text = " " + HeartRatePlusII.Resources.AppResource.String2 + " > " + HeartRatePlusII.Resources.AppResource.String48 + " (" + (App.archiveFileList.FindIndex(x => x.FileName == fileName) + 1).ToString() + "/" + App.archiveFileList.Count.ToString()+ ")";

          try
          {
            // The date is cut just before "-GMT" and its dashes are spaced out, so "A-B-GMT..."
            // becomes "A - B". Without "-GMT", IndexOf returns -1, Remove throws, and "ERR" is
            // shown.
            labelDataVal.Text = fileHRP.Date.Remove(fileHRP.Date.IndexOf("-GMT")).Replace("-", " - ");
          }
          catch (Exception ex)
          {
            Crashes.TrackError(ex, new Dictionary<string, string> { { "Message", ex.Message }, { "Where", "ArchivioDettagli DrawPage 1" } });
            labelDataVal.Text = "ERR";
          }

          int minuti = 0;
          int secondi = 0;
          
          try
          {
            // Duration is in seconds, parsed with an invariant decimal point, and the int casts
            // truncate: 125.7 gives 2 minutes and 5 seconds.
            minuti = (int)((double.Parse(fileHRP.Duration, System.Globalization.CultureInfo.InvariantCulture)) / 60);
            secondi = (int)((double.Parse(fileHRP.Duration, System.Globalization.CultureInfo.InvariantCulture)) % 60);
          }
          catch
          {
            minuti = 0;
            secondi = 0;
          }

          // A duration that fails to parse and one under one second both end up as 0 and 0 here,
          // and both are shown as "ERR".
          if (minuti == 0 && secondi == 0)
          {
            labelDurataVal.Text = "ERR";
          }
          else
          {
            // "00" pads each part to two digits, so 125.7 s reads "02:05"; minutes above 99 simply
            // print more digits.
            labelDurataVal.Text = minuti.ToString("00") + ":" + secondi.ToString("00");
          }

          try
          {
            // Each of the four breath phases goes through Math.Round's default to-even rule (12.5
            // gives 12, 13.5 gives 14), and the results are joined as "n% n% n% n%". A single
            // unparsable phase turns the whole label into "ERR".
            labelBreathTnVal.Text = Math.Round(double.Parse(fileHRP.BreathT1, System.Globalization.CultureInfo.InvariantCulture)) + "% " +
                        Math.Round(double.Parse(fileHRP.BreathT2, System.Globalization.CultureInfo.InvariantCulture)) + "% " +
                        Math.Round(double.Parse(fileHRP.BreathT3, System.Globalization.CultureInfo.InvariantCulture)) + "% " +
                        Math.Round(double.Parse(fileHRP.BreathT4, System.Globalization.CultureInfo.InvariantCulture)) + "%";
          }
          catch
          {
            labelBreathTnVal.Text = "ERR";
          }

          // Breath type and period are shown as stored, with no parsing, so this label never shows
          // "ERR".
          labelBreathTypeVal.Text = fileHRP.BreathType + " - " + fileHRP.BreathPeriod + "s";

          try
          {
            // The factor of 100 for format "1" matches the scaling in GeneraFileCSV. Flooring then
            // gives 0.456 as 45%, and in other formats 72.9 as 72%.
            int moltiplicatore = 1;
            if (fileHRP.FileFormat=="1")
            {
              moltiplicatore = 100;
            }

            labelScoreValAve.Text = Math.Floor(double.Parse(fileHRP.ScoreAverage, System.Globalization.CultureInfo.InvariantCulture) * moltiplicatore) + "%";
            labelScoreValMax.Text = "/ " + Math.Floor(double.Parse(fileHRP.ScoreMax, System.Globalization.CultureInfo.InvariantCulture) * moltiplicatore) + "%";
          }
          catch
          {
            labelScoreValAve.Text = "ERR";
            labelScoreValMax.Text = " / ERR";
          }

          // Both charts use TimeStamp[0] as the axis minimum, so they are drawn only when at least
          // one frame was read. Otherwise the plots are left empty.
          PlotFrqCard.Model = null;
          PlotCoherence.Model = null;
          if (fileHRP.TimeStamp.Count != 0)
          {
            DrawFreQCardiaca();
          }
          if (fileHRP.TimeStamp.Count != 0)
          {
            DrawCoherence();
          }
        }

        /// <summary>
        /// Parses the .hrp file at path into a new HRPFile, stores it in fileHRP and returns it;
        /// Name is only passed to the HRPFile constructor. Lines starting with "#" are skipped, "H"
        /// lines fill header fields, and "F" lines append one frame to the parallel lists FrameID,
        /// TimeStamp, RR, BPM and Score.
        /// </summary>
        private HRPFile LeggiFile(string Name)
        {
            fileHRP = new HRPFile(Name, "");

            using (System.IO.StreamReader sr = new System.IO.StreamReader(path))
            {
                // A malformed frame (a FormatException or IndexOutOfRangeException) ends the
                // reading there and is reported; the rows read before it are kept.
                try
                {
                    string line = sr.ReadLine();
                    // indice numbers the kept frames from 1 and becomes their FrameID; a skipped
                    // frame does not advance it.
                    int indice = 1;

                    while (line != null)
                    {
                        if (!line.StartsWith("#"))
                        {
                            if (line.StartsWith("H"))
                            {
                                // The first two characters (the "H" and the one after it) are
                                // dropped, leaving "KEY value". Each Substring offset below is the
                                // key length plus one separator: "FILEFORMAT" has 10 characters,
                                // so its value starts at 11. These offsets assume the key sits at
                                // the start of the remaining line.
                                line = line.Substring(2);
                                if (line.Contains("FILEFORMAT"))
                                {
                                    fileHRP.FileFormat = line.Substring(11);
                                }
                                if (line.Contains("TIMESTAMP"))
                                {
                                    fileHRP.Date = line.Substring(10);
                                }
                                if (line.Contains("DURATION"))
                                {
                                    fileHRP.Duration = line.Substring(9);
                                }
                                if (line.Contains("BREATH-TYPE"))
                                {
                                    fileHRP.BreathType = line.Substring(12);
                                }
                                if (line.Contains("BREATH-PERIOD"))
                                {
                                    fileHRP.BreathPeriod = line.Substring(14);
                                }
                                if (line.Contains("BREATH-T1"))
                                {
                                    fileHRP.BreathT1 = line.Substring(10);
                                }
                                if (line.Contains("BREATH-T2"))
                                {
                                    fileHRP.BreathT2 = line.Substring(10);
                                }
                                if (line.Contains("BREATH-T3"))
                                {
                                    fileHRP.BreathT3 = line.Substring(10);
                                }
                                if (line.Contains("BREATH-T4"))
                                {
                                    fileHRP.BreathT4 = line.Substring(10);
                                }
                                if (line.Contains("SCORE-MAX"))
                                {
                                    fileHRP.ScoreMax = line.Substring(10);
                                }
                                if (line.Contains("SCORE-AVERAGE"))
                                {
                                    fileHRP.ScoreAverage = line.Substring(14);
                                }
                                if (line.Contains("ADDR-LOCATION"))
                                {
                                    fileHRP.Location = line.Substring(14);
                                }
                            }
                            else if (line.StartsWith("F"))
                            {
                                // Frame fields are tab-separated, and the column layout depends on
                                // FileFormat. Frames are therefore read with whatever FileFormat
                                // has been seen so far, so the FILEFORMAT header has to come
                                // before the first F line.
                                string[] linea = line.Split('\t');

                                if (fileHRP.FileFormat == "1")
                                {
                                    // Format "1" rows whose RR field is exactly "0.000000" are
                                    // left out. There RR is in seconds and is truncated to whole
                                    // milliseconds, so 0.8125 becomes 812; timestamp, BPM and
                                    // score come from fields 3, 10 and 11.
                                    if (linea[9] != "0.000000")
                                    {
                                        fileHRP.FrameID.Add(indice.ToString());
                                        fileHRP.TimeStamp.Add(double.Parse(linea[3], System.Globalization.CultureInfo.InvariantCulture));
                                        fileHRP.RR.Add((int)(double.Parse(linea[9], System.Globalization.CultureInfo.InvariantCulture) * 1000));
                                        fileHRP.BPM.Add((int)(double.Parse(linea[10], System.Globalization.CultureInfo.InvariantCulture)));
                                        fileHRP.Score.Add((int)double.Parse(linea[11], System.Globalization.CultureInfo.InvariantCulture));
                                        indice++;
                                    }
                                }
                                else
                                {
                                    // Other formats read timestamp, RR, BPM and score from fields
                                    // 1 to 4; RR is taken as is, and the int casts drop any
                                    // decimals.
                                    fileHRP.FrameID.Add(indice.ToString());
                                    fileHRP.TimeStamp.Add(double.Parse(linea[1], System.Globalization.CultureInfo.InvariantCulture));
                                    fileHRP.RR.Add((int)(double.Parse(linea[2], System.Globalization.CultureInfo.InvariantCulture)));
                                    fileHRP.BPM.Add((int)(double.Parse(linea[3], System.Globalization.CultureInfo.InvariantCulture)));
                                    fileHRP.Score.Add((int)double.Parse(linea[4], System.Globalization.CultureInfo.InvariantCulture));
                                    indice++;
                                }
                            }
                        }
                        line = sr.ReadLine();
                    }

                    sr.Close();
                    sr.Dispose();
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex, new Dictionary<string, string> { { "Message", ex.Message }, { "Where", "ArchivioDettagli LeggiFile" } });
                }

                // The object is returned whether the reading finished or stopped at a caught
                // error.
                return fileHRP;
            }
        }

        /// <summary>
        /// Writes the loaded recording as CSV, overwriting fileNameToSave: KEY,value summary lines,
        /// a column header, then one row per frame. When Duration is empty the file is created but
        /// left empty. Errors are reported to App Center instead of thrown, so the share step that
        /// follows still runs.
        /// </summary>
        private void GeneraFileCSV(string fileNameToSave)
        {
            try
            {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fileNameToSave, false))
                {
                    if (fileHRP.Duration != "")
                    {
                        sw.WriteLine("DATE," + fileHRP.Date);
                        sw.WriteLine("DURATION," + fileHRP.Duration + "s");
                        sw.WriteLine("BREATH-TYPE," + fileHRP.BreathType);
                        sw.WriteLine("BREATH-PERIOD," + fileHRP.BreathPeriod + "s");
                        sw.WriteLine("BREATH-STRUCTURE," + fileHRP.BreathT1 + "% - " + fileHRP.BreathT2 + "% - " + fileHRP.BreathT3 + "% - " + fileHRP.BreathT4 + "%");
                        // Format "1" stores the scores as fractions; they are written as the
                        // percentages the page shows, such as 0.873 as 87%.
                        string Percentuale(string score) => fileHRP.FileFormat == "1" ? Math.Floor(double.Parse(score, System.Globalization.CultureInfo.InvariantCulture) * 100).ToString() : score;
                        sw.WriteLine("COHERENCE-AVERAGE," + Percentuale(fileHRP.ScoreAverage) + "%");
                        sw.WriteLine("COHERENCE-MAXIMUM," + Percentuale(fileHRP.ScoreMax) + "%");
                        sw.WriteLine("TIMESTAMP,RR (ms), BPM (beats/min), COHERENCE%");

                        // The loop runs over BPM.Count and reads TimeStamp, RR and Score at the
                        // same index.
                        for (int j = 0; j < fileHRP.BPM.Count; j++)
                        {
                            // Replace turns a decimal comma from the current culture into a dot,
                            // so no value splits into extra CSV columns; a timestamp printed as
                            // "12,5" is written as "12.5".
                            sw.WriteLine(fileHRP.TimeStamp[j].ToString().Replace(",", ".") + "," + fileHRP.RR[j].ToString().Replace(",", ".") + "," + (fileHRP.BPM[j]).ToString().Replace(",", ".") + "," + fileHRP.Score[j].ToString().Replace(",", ".") + "%");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string> { { "Message", ex.Message }, { "Where", "ArchivioDettagli GeneraFileCSV" } });
            }
        }

        /// <summary>
        /// Rebuilds the heart-rate chart from fileHRP: timestamp on X, BPM on Y, plus flat green
        /// lines at 60 and 80 across the same timestamps. It needs at least one frame for
        /// TimeStamp[0]. It also fills listPointBanda80, which DrawCoherence reuses, so it has to
        /// run before DrawCoherence.
        /// </summary>
        private void DrawFreQCardiaca()
        {
          try
          {
            modelFreqCard = new PlotModel
            {
              TextColor = App.CombinazioneScelta.Testo.ToOxyColor(),
              PlotAreaBorderColor = Color.Transparent.ToOxyColor(),
              Padding = new OxyThickness(0, 5, 0, 0)
            };

            // AbsoluteMinimum stops panning before the first timestamp, and MinimumRange 10 stops
            // zooming in below a span of 10 on X.
            linearAxisXF = new LinearAxis
            {
              TextColor = App.CombinazioneScelta.Testo.ToOxyColor(),
              TicklineColor = App.CombinazioneScelta.AssiGrafico.ToOxyColor(),
              MajorGridlineColor = App.CombinazioneScelta.MajorGrid.ToOxyColor(),
              MajorGridlineStyle = LineStyle.Solid,
              MinorGridlineColor = App.CombinazioneScelta.MinorGrid.ToOxyColor(),
              MinorGridlineStyle = LineStyle.Dot,
              Position = AxisPosition.Bottom,
              AbsoluteMinimum = fileHRP.TimeStamp[0],
              MinimumRange = 10
            };

            modelFreqCard.Axes.Add(linearAxisXF);

            // Y starts at 40 with ticks every 10 and is kept inside 40 to 120; zoom is disabled,
            // so only the X axis can be zoomed.
            linearAxisYF = new LinearAxis
            {
              TitleColor = App.CombinazioneScelta.Testo.ToOxyColor(),
              Title = "Bpm",
              AxisTitleDistance = 10,
              AxislineStyle = LineStyle.Solid,
              AxislineColor = App.CombinazioneScelta.AssiGrafico.ToOxyColor(),
              MajorGridlineColor = App.CombinazioneScelta.MajorGrid.ToOxyColor(),
              MajorGridlineStyle = LineStyle.Solid,
              MinorGridlineColor = App.CombinazioneScelta.MinorGrid.ToOxyColor(),
              MinorGridlineStyle = LineStyle.Dot,
              TextColor = App.CombinazioneScelta.Testo.ToOxyColor(),
              TicklineColor = App.CombinazioneScelta.AssiGrafico.ToOxyColor(),
              MajorStep = 10,
              Minimum = 40,
              AbsoluteMinimum = 40,
              AbsoluteMaximum = 120,
              IsZoomEnabled = false

            };

            modelFreqCard.Axes.Add(linearAxisYF);

            // The static buffers still hold the previous draw's points, so they are emptied first.
            listPointFrqCard.Clear();
            listPointBanda80.Clear();
            listPointBanda60.Clear();

            for (int i = 0; i < fileHRP.BPM.Count; i++)
            {
              listPointFrqCard.Add(new DataPoint(fileHRP.TimeStamp[i], fileHRP.BPM[i]));
              listPointBanda80.Add(new DataPoint(fileHRP.TimeStamp[i], 80));
              listPointBanda60.Add(new DataPoint(fileHRP.TimeStamp[i], 60));
            }

            LineSeries frqCardSeries = new LineSeries
            {
              Color = App.CombinazioneScelta.Grafico.ToOxyColor(),
              LineStyle = LineStyle.Solid
            };

            for (int i = 0; i < listPointFrqCard.Count; i++)
            {
              frqCardSeries.Points.Add(listPointFrqCard[i]);
            }

            LineSeries bandaSeriesHigh = new LineSeries
            {
              Color = Color.Green.ToOxyColor(),
              LineStyle = LineStyle.Solid
            };

            for (int i = 0; i < listPointBanda80.Count; i++)
            {
              bandaSeriesHigh.Points.Add(listPointBanda80[i]);
            }

            LineSeries bandaSeriesLow = new LineSeries
            {
              Color = Color.Green.ToOxyColor(),
              LineStyle = LineStyle.Solid
            };

            for (int i = 0; i < listPointBanda60.Count; i++)
            {
              bandaSeriesLow.Points.Add(listPointBanda60[i]);
            }

            // OxyPlot draws series in the order they are added, so the BPM line goes last and lies
            // over the bands.
            modelFreqCard.Series.Add(bandaSeriesHigh);
            modelFreqCard.Series.Add(bandaSeriesLow);
            modelFreqCard.Series.Add(frqCardSeries);
            PlotFrqCard.Model = modelFreqCard;
          }
          catch (Exception ex)
          {
            Crashes.TrackError(ex, new Dictionary<string, string> { { "Message", ex.Message }, { "Where", "ArchivioDettagli DrawFreqCardiaca" } });
          }
        }

        /// <summary>
        /// Rebuilds the coherence chart from three series: the per-frame score, its running
        /// average, and a green line at 80 taken from listPointBanda80. Unlike DrawFreQCardiaca, it
        /// has no try, so an error here reaches DrawPage's caller.
        /// </summary>
        private void DrawCoherence()
        {
            modelCoherence = new PlotModel
            {
                TextColor = App.CombinazioneScelta.Testo.ToOxyColor(),
                PlotAreaBorderColor = Color.Transparent.ToOxyColor(),
                Padding = new OxyThickness(0, 5, 0, 0)
            };

            linearAxisXC = new LinearAxis
            {
                TextColor = App.CombinazioneScelta.Testo.ToOxyColor(),
                TicklineColor = App.CombinazioneScelta.AssiGrafico.ToOxyColor(),
                MajorGridlineColor = App.CombinazioneScelta.MajorGrid.ToOxyColor(),
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = App.CombinazioneScelta.MinorGrid.ToOxyColor(),
                MinorGridlineStyle = LineStyle.Dot,
                Position = AxisPosition.Bottom,
                MinimumRange = 10,
                AbsoluteMinimum = fileHRP.TimeStamp[0]
            };

            modelCoherence.Axes.Add(linearAxisXC);

            // Y is fixed at 0 to 100 with ticks every 20, and zoom is disabled.
            linearAxisYC = new LinearAxis
            {
                TitleColor = App.CombinazioneScelta.Testo.ToOxyColor(),
                Title = "Coherence",
                AxisTitleDistance = 10,
                AxislineStyle = LineStyle.Solid,
                AxislineColor = App.CombinazioneScelta.AssiGrafico.ToOxyColor(),
                MajorGridlineColor = App.CombinazioneScelta.MajorGrid.ToOxyColor(),
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = App.CombinazioneScelta.MinorGrid.ToOxyColor(),
                MinorGridlineStyle = LineStyle.Dot,
                TextColor = App.CombinazioneScelta.Testo.ToOxyColor(),
                TicklineColor = App.CombinazioneScelta.AssiGrafico.ToOxyColor(),
                MajorStep = 20,
                Minimum = 0,
                Maximum = 100,
                AbsoluteMaximum = 100,
                AbsoluteMinimum = 0,
                IsZoomEnabled = false
            };

            modelCoherence.Axes.Add(linearAxisYC);


            listPointAverage.Clear();
            listPointCoherence.Clear();

            // The running average takes two passes: media first holds cumulative sums, then each
            // sum is divided by its 1-based position. Scores 60, 80, 100 give sums 60, 140, 240
            // and averages 60, 70, 80.
            double avg = 0;
            double[] media = new double[fileHRP.Score.Count];

            for (int i = 0; i < fileHRP.Score.Count; i++)
            {
                listPointCoherence.Add(new DataPoint(fileHRP.TimeStamp[i], fileHRP.Score[i]));

                if (i > 0)
                {
                    avg = media[i - 1];
                }
                media[i] = avg + fileHRP.Score[i];
            }
            int divisore = 1;
            for (int i = 0; i < fileHRP.Score.Count; i++)
            {
                media[i] = media[i] / divisore;
                divisore++;
            }

            for (int i = 0; i < fileHRP.Score.Count; i++)
            {
                listPointAverage.Add(new DataPoint(fileHRP.TimeStamp[i], media[i]));
            }


            LineSeries coherenceSeries = new LineSeries
            {
                Color = App.CombinazioneScelta.Grafico.ToOxyColor(),
                LineStyle = LineStyle.Solid
            };

            for (int i = 0; i < listPointCoherence.Count; i++)
            {
                coherenceSeries.Points.Add(listPointCoherence[i]);
            }

            LineSeries averageSeries = new LineSeries
            {
                Color = Color.YellowGreen.ToOxyColor(),
                LineStyle = LineStyle.Solid
            };

            for (int i = 0; i < listPointAverage.Count; i++)
            {
                averageSeries.Points.Add(listPointAverage[i]);
            }

            // The 80 line has no buffer of its own; it takes the points DrawFreQCardiaca put in
            // listPointBanda80 for the same timestamps.
            LineSeries bandaSeries = new LineSeries
            {
                Color = Color.Green.ToOxyColor(),
                LineStyle = LineStyle.Solid
            };

            for (int i = 0; i < listPointBanda80.Count; i++)
            {
                bandaSeries.Points.Add(listPointBanda80[i]);
            }

            modelCoherence.Series.Add(bandaSeries);
            // Bands first and the score line last, so the raw coherence line is drawn on top.
            modelCoherence.Series.Add(averageSeries);
            modelCoherence.Series.Add(coherenceSeries);

            PlotCoherence.Model = modelCoherence;
        }
        /// <summary>
        /// Reapplies the app's status-bar settings each time the page appears.
        /// </summary>
        protected override void OnAppearing()
        {
            App.SetStatusBar();
        }
    }
}

/*
 * Builds the archive page, which lists saved session files from the database folder as tappable
 * rows showing each session's name and average score. DrawPage scans every ".hrp" file, reads its
 * header lines to get a score, fills App.archiveFileList, and rebuilds the whole page around a
 * ListView bound to that list. It runs each time the page appears, and also when the tabbed main
 * page sends message "1". Before redrawing in that case, it archives the current session
 * automatically if enough data exists. Tapping a row opens the detail page for that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HeartRatePlusII.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Microsoft.AppCenter.Crashes;

namespace HeartRatePlusII
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Archivio : ContentPage
    {
        /// <summary>
        /// Replaced by a new ListView on every DrawPage call, so handlers and items never carry
        /// over between redraws.
        /// </summary>
        ListView listview = new ListView();

        /// <summary>
        /// Set to 1 at the start of each DrawPage and raised by one every time the row template
        /// builds a cell.
        /// </summary>
        int contatoreElementi;

        public Archivio()
        {
            InitializeComponent();

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
            NavigationPage.SetHasNavigationBar(this, false);

            // Message "1" from the tabbed main page triggers an automatic save when App.RR holds
            // at least 16 entries and the session is not yet archived, then a full redraw and
            // status bar refresh.
            MessagingCenter.Subscribe<TabbedMainPage>(this, "1", (sender) =>
            {
                contatoreElementi = 0;
                // Verifico se immettere il salvataggio automatico
                if (App.RR.Count >= 16 && !App.ArchivedSession)
                {
                    App.ArchiviaSessione();
                }

                DrawPage();
                App.SetStatusBar();
                
            });
        }

        MyFrame frame;

        /// <summary>
        /// Rebuilds the page from scratch, so files added or removed since the last call show up.
        /// Any exception is reported to App Center, and the previous Content stays in place.
        /// </summary>
        private void DrawPage()
        {
            try
            {
                contatoreElementi = 1;
                AbsoluteLayout content = new AbsoluteLayout()
                {
                    Margin = new Thickness(0, 0, 0, 0),
                };
                content.Padding = App.layoutPagina();

                if (Device.RuntimePlatform == "Android")
                {
                    BoxView lineTop = new BoxView()
                    {
                        StyleClass = new[] { "lineTopAndroid" },
                        HeightRequest = 1,
                        Margin = new Thickness(-10, 0, -10, 0),
                    };
                    content.Children.Add(lineTop);
                    // The line sits at y = -Padding.Top, drawing it over the top padding area, and
                    // it spans the full width while keeping its absolute 1-unit height.
                    AbsoluteLayout.SetLayoutBounds(lineTop, new Rectangle(0, (-content.Padding.Top), 1, 1));
                    AbsoluteLayout.SetLayoutFlags(lineTop, AbsoluteLayoutFlags.WidthProportional);
                }

                // Preleva tutti i files archiviati
                try
                {
                    // The list is emptied before scanning, so if the directory read fails it keeps
                    // only the files added before the failure.
                    App.archiveFileList.Clear();
                    string DirettorioDB = Xamarin.Forms.DependencyService.Get<IGetVariables>().DirettorioDB;

                    // Paths are sorted as strings in descending order. Because they all share one
                    // folder, this amounts to descending file name order.
                    foreach (var fName in Directory.GetFiles(DirettorioDB, "*.hrp").OrderByDescending(f => f))
                    {
                        string fileName = Path.GetFileName(fName);
                        string itemPath = Path.Combine(DirettorioDB, fileName);

                        string FileFormat = "";
                        // A file with no SCORE-AVERAGE line keeps "0", shown without a percent
                        // sign.
                        string scoreAv = "0";
                        using (StreamReader sr = new StreamReader(itemPath))
                        {
                            try
                            {
                                string line = sr.ReadLine();
                                while (line != null)
                                {
                                    if (line.Contains("FILEFORMAT"))
                                    {
                                        // Keeps the text from the 14th character on, dropping the
                                        // 13-character prefix that starts with the key.
                                        FileFormat = line.Substring(13);
                                    }
                                    if (line.Contains("SCORE-AVERAGE"))
                                    {
                                        // Same idea with a 16-character prefix. A line shorter
                                        // than the prefix throws ArgumentOutOfRangeException,
                                        // which the ArgumentException handler below catches.
                                        scoreAv = line.Substring(16);
                                        // Clearing line and then using continue makes the while
                                        // test fail, so reading stops at the first score line. Any
                                        // FILEFORMAT line after it is never seen.
                                        line = null;
                                        try
                                        {
                                            int multiplier = 1;
                                            if (FileFormat == "1") multiplier = 100; // Il punteggio deve essere moltiplicato per 100
                                            // Example: with format "1", "0.734" gives 73.4,
                                            // floored to 73, shown as "73%". With any other
                                            // format, "73.9" floors to 73, also "73%".
                                            double a = Math.Floor(Double.Parse(scoreAv, System.Globalization.CultureInfo.InvariantCulture) * multiplier);
                                            scoreAv = a.ToString() + "%";
                                        }
                                        catch (Exception e)
                                        {
                                            Crashes.TrackError(e, new Dictionary<string, string>
                                            {
                                                { "Message", e.Message },
                                                { "Where", "Archivio DrawPage 1" },
                                            });
                                            // A score that fails to parse is shown as "ERR"
                                            // instead of hiding the file.
                                            scoreAv = "ERR";
                                        }

                                        continue;

                                    }
                                    line = sr.ReadLine();
                                }
                                sr.Close();
                            }
                            catch (ArgumentException e)

                            {
                                Crashes.TrackError(e, new Dictionary<string, string>
                                {
                                    { "Message", e.Message },
                                    { "Where", "Archivio DrawPage 2" },
                                });
                            }
                        }
                        // The row name is the file name with ".hrp" removed.
                        App.archiveFileList.Add(new HRPFile(fileName.Replace(".hrp", ""), scoreAv));
                    }
                }
                catch (Exception e)
                {
                    Crashes.TrackError(e, new Dictionary<string, string>
                    {
                        { "Message", e.Message },
                        { "Where", "Archivio DrawPage 3" },
                    });
                }
                // The factory runs once for each cell the ListView creates. Each cell is a grid
                // with columns 30, star and 40: the pin icon and the arrow span both rows, the
                // name goes in row 0, and the score goes in row 1.
                DataTemplate DefaultTemplate = new DataTemplate(() =>
                {
                    Image image = new Image()
                    {
                        Source = "spillo.png",
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.CenterAndExpand
                    };

                    Label sessionNameLabel = new Label
                    {
                        Margin = new Thickness(0, 0, 0, 0),
                        StyleClass = new List<string> { "evidenziato" },
                        VerticalOptions = LayoutOptions.End,
                        LineBreakMode = LineBreakMode.NoWrap
                    };

                    Image goto_HRPChart_Page = new Image
                    {
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.End,
                        BackgroundColor = Color.Transparent,
                        Source = "nextWhite.png"
                    };

                    Label labelScoreAverage = new Label
                    {
                        Margin = new Thickness(0, 0, 0, 0),
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.Start,

                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                    };

                    // Bound by property name to each item, so the item type must expose Name and
                    // LabelScoreAv.
                    sessionNameLabel.SetBinding(Label.TextProperty, "Name");
                    labelScoreAverage.SetBinding(Label.TextProperty, "LabelScoreAv");

                    Grid grid = new Grid
                    {
                        VerticalOptions = LayoutOptions.Center,
                        Padding = new Thickness(10, 10, 0, 10),
                        Margin = new Thickness(0, 0, 0, 6),
                        RowDefinitions =
                        {
                            new RowDefinition(),
                            new RowDefinition()
                        },
                        ColumnDefinitions =
                        {
                            new ColumnDefinition(){Width = 30},
                            new ColumnDefinition(){Width = GridLength.Star},
                            new ColumnDefinition(){Width = 40}
                        },
                        StyleClass = new List<string> { "sfondoListViewContrasto" }
                    };
                    grid.Children.Add(image, 0, 0);
                    Grid.SetRowSpan(image, 2);
                    grid.Children.Add(goto_HRPChart_Page, 2, 0);
                    Grid.SetRowSpan(goto_HRPChart_Page, 2);
                    grid.Children.Add(sessionNameLabel, 1, 0);

                    grid.Children.Add(labelScoreAverage, 1, 1);
                    var cell = new ViewCell { View = grid };
                    contatoreElementi += 1;
                    return cell;
                });
                listview = new ListView
                {
                    Margin = 0,
                    RowHeight = 75,
                    ItemsSource = App.archiveFileList,
                    ItemTemplate = DefaultTemplate,
                    HasUnevenRows = false,
                    BackgroundColor = Color.Transparent,
                    SeparatorVisibility = SeparatorVisibility.None
                };
                // Reattached on every redraw, because the ListView object is new each time.
                listview.ItemSelected += Listview_ItemSelectedAsync;

                frame = new MyFrame
                {
                    HasShadow = false,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(0, 0, 0, 0),
                    Content = listview
                };

                content.Children.Add(frame);
                // The frame fills the whole layout through proportional size (1, 1) placed at the
                // origin.
                AbsoluteLayout.SetLayoutBounds(frame, new Rectangle(0, 0, 1, 1));
                AbsoluteLayout.SetLayoutFlags(frame, AbsoluteLayoutFlags.SizeProportional);

                // Il label "Campione"      
                Label labelFrameTitle = new Label
                {
                    StyleClass = new[] { "FrameTitle", "sfondoLabelSezione" },
                    Text = " " + AppResource.String2 + " ",
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                };
                content.Children.Add(labelFrameTitle);
                double shift = 0;
                if (Device.RuntimePlatform == "Android") shift = -4; // su Android la label è spostata in modo non corretto
                // A negative y of half the font size makes the title straddle the frame's top
                // border. For a medium size of 18, y is -9, or -13 on Android. The label has not
                // been laid out yet, so its Width and Height are still -1, which AbsoluteLayout
                // treats as automatic size.
                AbsoluteLayout.SetLayoutBounds(labelFrameTitle, new Rectangle(10, -labelFrameTitle.FontSize / 2 + shift, labelFrameTitle.Width, labelFrameTitle.Height));

                Content = content;

                // The border color comes from the chosen color scheme and is applied once the
                // frame exists.
                frame.BorderColor = App.CombinazioneScelta.Cornici;
            }
            catch (Exception e)
            {
                Crashes.TrackError(e, new Dictionary<string, string>
                {
                    { "Message", e.Message },
                    { "Where", "Archivio DrawPage 4" },
                });
            }
        }

        /// <summary>
        /// Opens the detail page for the tapped file.
        /// </summary>
        private async void Listview_ItemSelectedAsync(object sender, SelectedItemChangedEventArgs e)
        {
            // Setting SelectedItem to null at the end raises this event again, and this check
            // ignores that second call.
            if ((sender as ListView).SelectedItem == null)
            {
                return;
            }
            HRPFile item = (HRPFile)e.SelectedItem;
            // The selection is cleared only after the push completes. This lets the same row be
            // tapped again when the user comes back.
            await Navigation.PushAsync(new ArchivioDettagli(item.FileName));
            (sender as ListView).SelectedItem = null;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Redrawing on every appearance picks up sessions saved or deleted while the page was
            // hidden.
            DrawPage();
        }
    }
}

/*
 * Shows a four-phase breathing cycle as a line graph: a rise, a hold at the top, a fall and a hold
 * at the bottom. Three draggable markers sit on the phase boundaries. The constructor reads saved
 * percentages for the value labels, builds the paints and layout, and hooks the canvas paint. The
 * first paint draws the graph from App.tipoRespoiroSelezionato and, once the view has a width,
 * creates the markers. Dragging a marker rewrites two adjacent percentages in that shared object
 * so the four still total 100, refreshes labels and graph, and saves the cycle when the drag ends.
 */
using System;
using HeartRatePlusII.Resources;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace HeartRatePlusII
{
	[global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
	public partial class RespiroPersonalizzato : global::Xamarin.Forms.ContentPage
	{
		/// <summary>
		/// Canvas width in pixels from the latest paint; the four segment widths are fractions of
		/// it.
		/// </summary>
		private float graphWidth;
		/// <summary>
		/// TranslationX of each marker when it was created or its last drag ended; every Running
		/// event adds the gesture's TotalX to it (same role for xStart2 and xStart3).
		/// </summary>
		private double xStart1;
		private double xStart2;
		private double xStart3;
		private AbsoluteLayout layoutAbs;
		private MyFrame frame;
		private Grid mainGrid;
		private Label labelInspVal;
		private Label labelPausa1Val;
		private Label labelEspVal;
		private Label labelPausa2Val;
		private readonly SKPaint brush;
		private readonly SKPaint brushPoint;
		private readonly SKCanvasView view = new SKCanvasView { BackgroundColor = Color.Transparent };
		/// <summary>
		/// Arrow images drawn on the phase boundaries; the ContentViews below are laid over them
		/// and receive the pan gestures.
		/// </summary>
		private Image segnaLibro1;
		private Image segnaLibro2;
		private Image segnaLibro3;
		private ContentView contentView1;
		private ContentView contentView2;
		private ContentView contentView3;
		/// <summary>
		/// Hold the saved percentages after construction; OnPaintSurface overwrites them with pixel
		/// widths computed from App.tipoRespoiroSelezionato.
		/// </summary>
		private float inspirazione;
		private float pausa1;
		private float espirazione;
		private float pausa2;

		public RespiroPersonalizzato ()
		{
			InitializeComponent ();
			// Read in order as the four phases; these values feed only the labels, while the graph
			// and markers use App.tipoRespoiroSelezionato.
			int[] ciclo = DependencyService.Get<IGetVariables>().GetCicloRespiroPersonalizzato();
			inspirazione = ciclo[0];
			pausa1 = ciclo[1];
			espirazione = ciclo[2];
			pausa2 = ciclo[3];
			brush = new SKPaint
			{
				Style = SKPaintStyle.Fill,
				StrokeWidth = 6f,
				FilterQuality = SKFilterQuality.High
			};
			brushPoint = new SKPaint
			{
				Style = SKPaintStyle.Fill,
				StrokeWidth = 4f,
				Color = App.combinazioneColori == "nero" ? SKColors.Gray : SKColors.Black,
				FilterQuality = SKFilterQuality.High
			};
			// Decides the final colours: gray for both paints when the scheme is null or "nero",
			// black otherwise, overriding the initializer's choice for brushPoint.
			if (App.combinazioneColori == null || App.combinazioneColori == "nero")
			{
				brush.Color = SKColors.Gray;
				brushPoint.Color = SKColors.Gray;
			}
			else
			{
				brush.Color = SKColors.Black;
				brushPoint.Color = SKColors.Black;
			}
			// The view enters the grid in DrawPage, and its first paint creates the markers,
			// because only then is view.Width known.
			view.PaintSurface += OnPaintSurface;
			DrawPage();
		}

		private void DrawPage()
		{
			layoutAbs = new AbsoluteLayout
			{
				Padding = new Thickness(10, 10, 10, 10),
				Margin = new Thickness(0, 0, 0, 0)
			};
			frame = new MyFrame
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Margin = new Thickness(0, 7, 0, 0)
			};
			mainGrid = new Grid
			{
				Padding = new Thickness(10, 10, 10, 0)
			};

			// Row 0 has zero height, row 1 holds the 110-unit canvas across both columns, row 2 is
			// a 10-unit gap and row 3 an auto-height title (the 50 is ignored with Auto).
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Absolute) });
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(110, GridUnitType.Absolute) });
			mainGrid.Children.Add(view, 0, 1);
			Grid.SetColumnSpan(view, 2);
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10, GridUnitType.Absolute) });
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50, GridUnitType.Auto) });

			Label labelTitolo = new Label
			{
				Text = AppResource.String37,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				HorizontalTextAlignment = TextAlignment.Center,
				FontSize = 14
			};
			mainGrid.Children.Add(labelTitolo, 0, 3);
			Grid.SetColumnSpan(labelTitolo, 2);
			// Row 4 is an empty 20-unit gap; rows 5 to 8 each pair a right-aligned name in column
			// 0 with its percentage in column 1.
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20, GridUnitType.Absolute) });

			Label labelInsp = new Label { Text = AppResource.String38 + " : ", FontSize = 14, HorizontalTextAlignment = TextAlignment.End };
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20, GridUnitType.Absolute) });
			mainGrid.Children.Add(labelInsp, 0, 5);
			labelInspVal = new Label { Text = inspirazione.ToString() + " %", FontSize = 14, HorizontalTextAlignment = TextAlignment.Center };
			mainGrid.Children.Add(labelInspVal, 1, 5);

			Label labelPausa1 = new Label { Text = AppResource.String39 + " : ", FontSize = 14, HorizontalTextAlignment = TextAlignment.End };
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20, GridUnitType.Absolute) });
			mainGrid.Children.Add(labelPausa1, 0, 6);
			labelPausa1Val = new Label { Text = pausa1.ToString() + " %", FontSize = 14, HorizontalTextAlignment = TextAlignment.Center };
			mainGrid.Children.Add(labelPausa1Val, 1, 6);

			Label labelEsp = new Label { Text = AppResource.String40 + " : ", FontSize = 14, HorizontalTextAlignment = TextAlignment.End };
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20, GridUnitType.Absolute) });
			mainGrid.Children.Add(labelEsp, 0, 7);
			labelEspVal = new Label { Text = espirazione.ToString() + " %", FontSize = 14, HorizontalTextAlignment = TextAlignment.Center };
			mainGrid.Children.Add(labelEspVal, 1, 7);

			// Uses String39, the same text as the first pause.
			Label labelPausa2 = new Label { Text = AppResource.String39 + " : ", FontSize = 14, HorizontalTextAlignment = TextAlignment.End };
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20, GridUnitType.Absolute) });
			mainGrid.Children.Add(labelPausa2, 0, 8);
			labelPausa2Val = new Label { Text = pausa2.ToString() + " %", FontSize = 14, HorizontalTextAlignment = TextAlignment.Center };
			mainGrid.Children.Add(labelPausa2Val, 1, 8);

			frame.Content = mainGrid;
			layoutAbs.Children.Add(frame);
			// Only size is proportional, so 1,1 fills the layout while x and y stay absolute at 0.
			AbsoluteLayout.SetLayoutBounds(frame, new Rectangle(0, 0, 1, 1));
			AbsoluteLayout.SetLayoutFlags(frame, AbsoluteLayoutFlags.SizeProportional);
			Content = layoutAbs;
		}

		private void OnPaintSurface(object sender, SKPaintSurfaceEventArgs e)
		{
			// A 3-pixel inset at top and bottom, half the 6-pixel stroke, keeps the flat segments
			// inside the canvas. Example with width 400 and 30/10/40/20: widths 120, 40, 160, 80,
			// so the line runs (0,bottom) to (120,3) to (160,3) to (320,bottom) to (400,bottom).
			// It spans the full width only when the four total 100.
			float bottom = e.Info.Height - 3;
			graphWidth = e.Info.Width;
			inspirazione = App.tipoRespoiroSelezionato.Inspirazione * graphWidth / 100f;
			pausa1 = App.tipoRespoiroSelezionato.Pausa1 * graphWidth / 100f;
			espirazione = App.tipoRespoiroSelezionato.Espirazione * graphWidth / 100f;
			pausa2 = App.tipoRespoiroSelezionato.Pausa2 * graphWidth / 100f;

			SKCanvas canvas = e.Surface.Canvas;
			canvas.Clear();

			float startX = 0f;
			float startY = bottom;
			float endX = startX + inspirazione;
			float endY = 3f;
			canvas.DrawLine(startX, startY, endX, endY, brush);
			canvas.DrawPoint(new SKPoint(endX, endY), brushPoint);

			startX = endX;
			startY = endY;
			endX = startX + pausa1;
			endY = 3f;
			canvas.DrawLine(startX, startY, endX, endY, brush);
			canvas.DrawPoint(new SKPoint(endX, endY), brushPoint);

			startX = endX;
			startY = endY;
			endX = startX + espirazione;
			endY = bottom;
			canvas.DrawLine(startX, startY, endX, endY, brush);
			canvas.DrawPoint(new SKPoint(endX, endY), brushPoint);

			startX = endX;
			startY = endY;
			endX = startX + pausa2;
			endY = bottom;
			canvas.DrawLine(startX, startY, endX, endY, brush);
			canvas.DrawPoint(new SKPoint(endX, endY), brushPoint);

			// Markers are created once, on the first paint; repaints triggered by drags skip this.
			if (segnaLibro1 == null && segnaLibro2 == null && segnaLibro3 == null)
			{
				DrawSegnaLibro();
			}
		}

		/// <summary>
		/// Stores the four current percentages. It is called after every drag, completed or cancelled.
		/// </summary>
		private void SaveCiclo()
		{
			DependencyService.Get<IGetVariables>().SaveCicloRespiroPersonalizzato(
				App.tipoRespoiroSelezionato.Inspirazione,
				App.tipoRespoiroSelezionato.Pausa1,
				App.tipoRespoiroSelezionato.Espirazione,
				App.tipoRespoiroSelezionato.Pausa2);
		}

		private void OnPanUpdatedSegnalibro1(object sender, PanUpdatedEventArgs e)
		{
			switch (e.StatusType)
			{
				case GestureStatus.Running:
				{
					// Limits are in view units: the marker stays at least 20% from the left and 5%
					// before marker 2. Width 400 with marker 2 at 160 gives a range of 80 to 140,
					// so a drag reaching 150 stops at 140.
					double width = view.Width;
					double limitMax = segnaLibro2.TranslationX - 5 * width / 100;
					double limitMin = 20 * width / 100;
					if (xStart1 + e.TotalX > limitMax)
						segnaLibro1.TranslationX = limitMax;
					else if (xStart1 + e.TotalX < limitMin)
						segnaLibro1.TranslationX = limitMin;
					else
						segnaLibro1.TranslationX = xStart1 + e.TotalX;

					// The marker position is Inspirazione (140 of 400 rounds to 35, Math.Round
					// rounding halves to even). Pausa1 takes the remainder, 100-35-40-20 = 5, and
					// the other two phases stay unchanged.
					double percent = segnaLibro1.TranslationX * 100 / width;
					App.tipoRespoiroSelezionato.Inspirazione = (int)Math.Round(percent, 0);
					App.tipoRespoiroSelezionato.Pausa1 = 100 - App.tipoRespoiroSelezionato.Inspirazione - App.tipoRespoiroSelezionato.Espirazione - App.tipoRespoiroSelezionato.Pausa2;
					labelPausa1Val.Text = App.tipoRespoiroSelezionato.Pausa1.ToString() + " %";
					labelInspVal.Text = App.tipoRespoiroSelezionato.Inspirazione.ToString() + " %";
					view.InvalidateSurface();
					return;
				}
				case GestureStatus.Completed:
				case GestureStatus.Canceled:
					// TotalX is measured from where the drag began. For that reason the start
					// position and the touch area are moved only once the gesture ends.
					contentView1.TranslationX = segnaLibro1.TranslationX;
					xStart1 = segnaLibro1.TranslationX;
					SaveCiclo();
					return;
				case GestureStatus.Started:
					return;
				default:
					// Any status besides the four handled ones throws.
					throw new ArgumentOutOfRangeException();
			}
		}

		private void OnPanUpdatedSegnalibro2(object sender, PanUpdatedEventArgs e)
		{
			switch (e.StatusType)
			{
				case GestureStatus.Running:
				{
					double width = view.Width;
					// Keeps at least 5% after marker 1 and 25% before marker 3, so the expiration
					// phase never drops below about a quarter of the width.
					double limitMax = segnaLibro3.TranslationX - 25 * width / 100;
					double limitMin = segnaLibro1.TranslationX + 5 * width / 100;
					if (xStart2 + e.TotalX > limitMax)
						segnaLibro2.TranslationX = limitMax;
					else if (xStart2 + e.TotalX < limitMin)
						segnaLibro2.TranslationX = limitMin;
					else
						segnaLibro2.TranslationX = xStart2 + e.TotalX;

					// Pausa1 is the gap between markers 1 and 2. With markers at 120 and 200 of
					// 400 that is 50-30 = 20, and Espirazione becomes 100-30-20-20 = 30.
					double percent = segnaLibro2.TranslationX * 100 / width - segnaLibro1.TranslationX * 100 / width;
					App.tipoRespoiroSelezionato.Pausa1 = (int)Math.Round(percent, 0);
					App.tipoRespoiroSelezionato.Espirazione = 100 - App.tipoRespoiroSelezionato.Inspirazione - App.tipoRespoiroSelezionato.Pausa1 - App.tipoRespoiroSelezionato.Pausa2;
					labelPausa1Val.Text = App.tipoRespoiroSelezionato.Pausa1.ToString() + " %";
					labelEspVal.Text = App.tipoRespoiroSelezionato.Espirazione.ToString() + " %";
					view.InvalidateSurface();
					return;
				}
				case GestureStatus.Completed:
				case GestureStatus.Canceled:
					// xStart2 becomes the base for the next drag of this marker; markers 1 and 3
					// read its TranslationX when computing their own limits.
					contentView2.TranslationX = segnaLibro2.TranslationX;
					xStart2 = segnaLibro2.TranslationX;
					SaveCiclo();
					return;
				case GestureStatus.Started:
					return;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		private void OnPanUpdatedSegnalibro3(object sender, PanUpdatedEventArgs e)
		{
			switch (e.StatusType)
			{
				case GestureStatus.Running:
				{
					double width = view.Width;
					// Capped at 95% of the width, leaving roughly 5% for Pausa2, and held at least
					// 25% after marker 2.
					double limitMax = 95 * width / 100;
					double limitMin = segnaLibro2.TranslationX + 25 * width / 100;
					if (xStart3 + e.TotalX > limitMax)
						segnaLibro3.TranslationX = limitMax;
					else if (xStart3 + e.TotalX < limitMin)
						segnaLibro3.TranslationX = limitMin;
					else
						segnaLibro3.TranslationX = xStart3 + e.TotalX;

					// Espirazione is the gap between markers 2 and 3. Marker 2 at 160 and marker 3
					// at 340 of 400 give 85-40 = 45, and Pausa2 becomes 100-30-10-45 = 15.
					double percent = segnaLibro3.TranslationX * 100 / width - segnaLibro2.TranslationX * 100 / width;
					App.tipoRespoiroSelezionato.Espirazione = (int)Math.Round(percent, 0);
					App.tipoRespoiroSelezionato.Pausa2 = 100 - App.tipoRespoiroSelezionato.Inspirazione - App.tipoRespoiroSelezionato.Pausa1 - App.tipoRespoiroSelezionato.Espirazione;
					labelEspVal.Text = App.tipoRespoiroSelezionato.Espirazione.ToString() + " %";
					labelPausa2Val.Text = App.tipoRespoiroSelezionato.Pausa2.ToString() + " %";
					view.InvalidateSurface();
					return;
				}
				case GestureStatus.Completed:
				case GestureStatus.Canceled:
					contentView3.TranslationX = segnaLibro3.TranslationX;
					xStart3 = segnaLibro3.TranslationX;
					SaveCiclo();
					return;
				case GestureStatus.Started:
					return;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Each marker is an image plus a transparent touch view at the same base bounds, shifted
		/// by cumulative percentages of view.Width. For width 400 and 30/10/40 the shifts are 120,
		/// 160 and 320. Only called from OnPaintSurface, once the view has a width.
		/// </summary>
		private void DrawSegnaLibro()
		{
			segnaLibro1 = new Image { Source = "barraFrecciaDown.png" };
			PanGestureRecognizer pan1 = new PanGestureRecognizer();
			pan1.PanUpdated += OnPanUpdatedSegnalibro1;
			AbsoluteLayout.SetLayoutBounds(segnaLibro1, new Rectangle(15, -8, 30, 200));
			contentView1 = new ContentView
			{
				HeightRequest = 200,
				WidthRequest = 30
			};
			contentView1.GestureRecognizers.Add(pan1);
			// The first touch area is 60 units wide starting at 0, wider than its 30-unit image at
			// 15; the other two touch areas match their images.
			AbsoluteLayout.SetLayoutBounds(contentView1, new Rectangle(0, -8, 60, 200));

			segnaLibro2 = new Image { Source = "barraFrecciaUp.png" };
			PanGestureRecognizer pan2 = new PanGestureRecognizer();
			pan2.PanUpdated += OnPanUpdatedSegnalibro2;
			AbsoluteLayout.SetLayoutBounds(segnaLibro2, new Rectangle(15, -8, 30, 200));
			contentView2 = new ContentView
			{
				HeightRequest = 200,
				WidthRequest = 30
			};
			contentView2.GestureRecognizers.Add(pan2);
			AbsoluteLayout.SetLayoutBounds(contentView2, new Rectangle(15, -8, 30, 200));

			segnaLibro3 = new Image { Source = "barraFrecciaDown.png" };
			PanGestureRecognizer pan3 = new PanGestureRecognizer();
			pan3.PanUpdated += OnPanUpdatedSegnalibro3;
			AbsoluteLayout.SetLayoutBounds(segnaLibro3, new Rectangle(15, -8, 30, 200));
			contentView3 = new ContentView
			{
				HeightRequest = 200,
				WidthRequest = 30
			};
			contentView3.GestureRecognizers.Add(pan3);
			AbsoluteLayout.SetLayoutBounds(contentView3, new Rectangle(15, -8, 30, 200));

			// Each touch view is added after its image, so it is drawn above it and receives the
			// touches.
			layoutAbs.Children.Add(segnaLibro1);
			layoutAbs.Children.Add(contentView1);
			xStart1 = App.tipoRespoiroSelezionato.Inspirazione * view.Width / 100;
			segnaLibro1.TranslationX = xStart1;
			contentView1.TranslationX = segnaLibro1.TranslationX;

			layoutAbs.Children.Add(segnaLibro2);
			layoutAbs.Children.Add(contentView2);
			xStart2 = xStart1 + App.tipoRespoiroSelezionato.Pausa1 * view.Width / 100;
			segnaLibro2.TranslationX = xStart2;
			contentView2.TranslationX = segnaLibro2.TranslationX;

			layoutAbs.Children.Add(segnaLibro3);
			layoutAbs.Children.Add(contentView3);
			xStart3 = xStart2 + App.tipoRespoiroSelezionato.Espirazione * view.Width / 100;
			segnaLibro3.TranslationX = xStart3;
			contentView3.TranslationX = segnaLibro3.TranslationX;
		}

		protected override void OnAppearing()
		{
			// The frame border colour is applied on every platform except Android; the status bar
			// is set on every appearance.
			if (Device.RuntimePlatform != Device.Android)
			{
				frame.BorderColor = App.CombinazioneScelta.Cornici;
			}
			App.SetStatusBar();
		}
	}
}

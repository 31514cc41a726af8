// Stands in for CarouselView.FormsPlugin.Abstractions: shows the item view at Position and reports position changes.
using System;
using System.Collections;
using System.Linq;
using Xamarin.Forms;

namespace CarouselView.FormsPlugin.Abstractions
{
    public enum CarouselViewOrientation { Horizontal, Vertical }

    public class PositionSelectedEventArgs : EventArgs
    {
        public int NewValue { get; set; }
    }

    public class CarouselViewControl : ContentView
    {
        private IEnumerable itemsSource;
        private int position;

        public event EventHandler<PositionSelectedEventArgs> PositionSelected;

        public IEnumerable ItemsSource
        {
            get => itemsSource;
            set { itemsSource = value; ShowItem(); }
        }

        public int Position
        {
            get => position;
            set
            {
                if (value == position) return;
                position = value;
                ShowItem();
                PositionSelected?.Invoke(this, new PositionSelectedEventArgs { NewValue = value });
            }
        }

        public int InterPageSpacing { get; set; }
        public CarouselViewOrientation Orientation { get; set; }
        public bool ShowIndicators { get; set; }
        public bool ShowArrows { get; set; }
        public Color CurrentPageIndicatorTintColor { get; set; }
        public Color IndicatorsTintColor { get; set; }
        public Color ArrowsTintColor { get; set; }
        public Color ArrowsBackgroundColor { get; set; }
        public float ArrowsTransparency { get; set; }

        /// <summary>
        /// Only an item that is itself a View is shown; other items or an out-of-range Position
        /// leave it empty, whereas the plugin builds pages from an ItemTemplate.
        /// </summary>
        private void ShowItem() =>
            Content = itemsSource?.Cast<object>().ElementAtOrDefault(position) as View;
    }
}

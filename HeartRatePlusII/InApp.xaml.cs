/*
 * Shows the app's in-app products with their price and whether each is owned, and lets the user
 * buy one by tapping its row. The constructor draws the header and then calls Refresh, which runs
 * RetriveInAppList on a background task. RetriveInAppList connects to the billing service, matches
 * product info against existing purchases, saves each product's owned flag through IGetVariables,
 * and returns rows that Refresh sorts and binds on the main thread. A tap calls acquistaItemAsync,
 * which buys and, on Android, finalizes the purchase, then calls Refresh again so the list and the
 * saved flags show the new state.
 */
using Plugin.InAppBilling;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using HeartRatePlusII.Resources;
using System.Linq;
using System.Threading.Tasks;
using static HeartRatePlusII.App;

namespace HeartRatePlusII
{
    public partial class InApp : ContentPage
    {
        /// <summary>
        /// Set to true by RetriveInAppList when any loaded product is already owned and never
        /// reset, so it stays true for the page's lifetime. AvvisaUsoAccountOriginario reads it to
        /// decide whether to show its alert.
        /// </summary>
        bool AcquistiEffettuati;

        public InApp ()
		{
			InitializeComponent ();

            DrawPage();
            // Returns at once, because the loading runs on a background task; the list fills in
            // later.
            Refresh();
		}

        private void Refresh()
        {
            Task.Run(async () =>
            {
                // Blocking on .Result ties up only the thread-pool thread, not the UI.
                // RetriveInAppList sends its own alerts and visibility changes to the main thread.
                var purchases = RetriveInAppList().Result;
                // SortOrder is the product's index in App.productIds, so rows follow that array's
                // order. For example, index 0 is listed before index 2.
                var sorted = purchases.OrderBy(x => x.SortOrder).ToList();

                Device.BeginInvokeOnMainThread(() =>
                {
                    listViewInApp.ItemsSource = sorted;
                    Activity.IsVisible = false;

                    // An empty list skips the alert. The list is empty when billing is
                    // unsupported, there is no internet, or the connection fails.
                    if (sorted.Count > 0)
                    {
                        AvvisaUsoAccountOriginario();
                    }
                });
            });
        }

        void DrawPage()
        {
            // Any exception while building the header is swallowed, so the page still opens
            // without its decorations.
            try

            {

                layoutAbs.Padding = App.layoutPagina();

                if (Device.RuntimePlatform == "Android")
                {
                    BoxView line = new BoxView();
                    line.StyleClass = new[] { "lineTopAndroid" };
                    line.HeightRequest = 1;
                    line.Margin = new Thickness(-10, 0, -10, 0); 
                    layoutAbs.Children.Add(line);
                    // A y of -Padding.Top lifts the line above the padded content. With
                    // WidthProportional, a width of 1 means the full layout width, and the height
                    // stays 1 unit.
                    AbsoluteLayout.SetLayoutBounds(line, new Rectangle(0, -layoutAbs.Padding.Top, 1, 1));
                    AbsoluteLayout.SetLayoutFlags(line, AbsoluteLayoutFlags.WidthProportional);
                }

                var FrameTitle = new Label
                {
                    StyleClass = new[] { "FrameTitle", "sfondoLabelSezione" },
                    Text = $" {AppResource.String3} > {AppResource.String69} ",
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
                };
                layoutAbs.Children.Add(FrameTitle);

                double adjustinBase = 0;
                if (Device.RuntimePlatform == "Android")
                {
                    adjustinBase = -4;
                }
                // The y value is derived from the padding, the frame margin, the font size and the
                // Android offset. For example, padding top 20, frame margin top 10, font size 18
                // and the Android -4 give -20 - 10 + 18 - 4 = -16. Width and Height are still -1
                // before layout, which AbsoluteLayout treats as AutoSize.
                AbsoluteLayout.SetLayoutBounds(FrameTitle, new Rectangle(10, -layoutAbs.Padding.Top - mainFrame.Margin.Top + FrameTitle.FontSize + adjustinBase, FrameTitle.Width, FrameTitle.Height));

            }
            catch(Exception) { }
        }

        /// <summary>
        /// Returns an empty list when billing is unsupported, the network is down or the connection
        /// fails. If a later step throws, it returns whatever rows were built so far.
        /// </summary>
        async Task<List<purchaseItem>> RetriveInAppList()
        {
            var listPurchase = new List<purchaseItem>();
            if (!CrossInAppBilling.IsSupported)
                return listPurchase;
            // Only full Internet access counts as online; every other NetworkAccess value shows
            // the alert and returns no rows.
            if (Xamarin.Essentials.Connectivity.NetworkAccess != Xamarin.Essentials.NetworkAccess.Internet)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert(AppResource.String76, AppResource.String104, "OK");
                });
                return listPurchase;
            }
            var billing = CrossInAppBilling.Current;
            try
            {
                var connected = await billing.ConnectAsync(true);
                if (!connected)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert(AppResource.String76, AppResource.String88 + " " + AppResource.String101, "OK");
                    });
                    return listPurchase;
                }
                var itemType = ItemType.InAppPurchase;
                IEnumerable<InAppBillingProduct> items;
                // Product info is requested for every id in App.productIds. Owned purchases are
                // fetched once and then matched to each product by ProductId.
                items = await billing.GetProductInfoAsync(itemType, App.productIds);
                var purchases = await billing.GetPurchasesAsync(ItemType.InAppPurchase);

                foreach (var item in items)
                {
                    var product = new purchaseItem()
                    {
                        Name = item.Name,
                        Description = item.Description,
                        LocalizedPrice = item.LocalizedPrice,
                        ProductId = item.ProductId,
                        CurrencyCode = item.CurrencyCode,
                        SortOrder = Array.IndexOf(App.productIds, item.ProductId),
                    };
                    // The comparison with true makes a null purchases result count as not
                    // purchased.
                    if (purchases?.Any(p => p.ProductId == item.ProductId) == true)
                    {
                        //already purchased
                        product.NotPurchased = false;
                        product.BuyString = AppResource.String90;
                        AcquistiEffettuati = true;
                    }
                    else
                    {
                        product.NotPurchased = true;
                        product.BuyString = AppResource.String70;
                    }
                    // The flag is saved as the text "True" or "False" from bool.ToString.
                    StorePermanentVariable(item.ProductId, (!product.NotPurchased).ToString());
                    listPurchase.Add(product);
                }
                // Indexes 0 and 1 match the bluetoothFeature and cameraFeature keys in
                // StorePermanentVariable.
                var purchaseBluetooth = listPurchase.Find(i => i.ProductId == App.productIds[0]);
                var purchaseAltri = listPurchase.Find(i => i.ProductId == App.productIds[1]);
                // If either of the first two products is missing from the store's reply, the user
                // is alerted and the list is returned unchanged.
                if (purchaseBluetooth != null && purchaseAltri != null)
                {
                    if (!Convert.ToBoolean(purchaseBluetooth.NotPurchased))
                    {
                        // Owning product 0 also unlocks product 1. Its row is removed, so one
                        // fewer row is shown, and its flag is saved as True. Remove matches by
                        // reference, so it drops exactly the row found above.
                        var purchaseClone = new List<purchaseItem>(listPurchase);
                        purchaseClone.Remove(purchaseAltri);
                        StorePermanentVariable(App.productIds[1], true.ToString());
                        listPurchase = purchaseClone;
                    }
                }
                else
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert(AppResource.String76, AppResource.String96, "OK");
                    });
                }
            }
            catch (InAppBillingPurchaseException pEx)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert(AppResource.String76, pEx.Message, "OK");
                });

            }

            catch (Exception)
            {
            }
            finally
            {
                // The finally block also runs for the early return after a failed connect. So the
                // service is disconnected and the list is shown on every path after a connection
                // attempt.
                await billing.DisconnectAsync();
                Device.BeginInvokeOnMainThread(() =>
                {
                    listViewInApp.IsVisible = true;
                });

            }
            // Reached after the try or a catch completes. The early return after a failed connect
            // leaves before this line.
            CrossInAppBilling.Dispose();
            return listPurchase;
        }

        /// <summary>
        /// Maps a product's position in App.productIds to a feature key. An id that is not found
        /// gives -1, which matches no case, so it is ignored, as is any index above 3.
        /// </summary>
        void StorePermanentVariable(string ProductId, string TrueOrFalse)
        {
            var Index = Array.IndexOf(App.productIds, ProductId);
            switch (Index)
            {
                case 0:
                    DependencyService.Get<IGetVariables>().SaveVariable("bluetoothFeature", TrueOrFalse);
                    break;
                case 1:
                    DependencyService.Get<IGetVariables>().SaveVariable("cameraFeature", TrueOrFalse);
                    break;
                case 2:
                    DependencyService.Get<IGetVariables>().SaveVariable("guidaAudioFeature", TrueOrFalse);
                    break;
                case 3:
                    DependencyService.Get<IGetVariables>().SaveVariable("immagineMotivazionaleFeature", TrueOrFalse);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Shows the activity indicator while it connects and buys. It then finalizes the purchase
        /// on Android and maps billing errors to messages. The finally block disconnects and
        /// reloads the list.
        /// </summary>
        public async Task acquistaItemAsync(string productId)
        {
            if (!CrossInAppBilling.IsSupported)
                return;

            var billing = CrossInAppBilling.Current;
            try
            {
                Activity.IsVisible = true;
                var connected = await billing.ConnectAsync(true);
                if (!connected)
                {
                    //couldn't connect
                    await DisplayAlert(AppResource.String76, AppResource.String88, "OK");
                    // This return still runs the finally block, so the service is disconnected and
                    // the list is reloaded.
                    return;
                }
                //try to purchase item
                var purchase = await billing.PurchaseAsync(productId, ItemType.InAppPurchase);

                // Finalization happens only when the state is Purchased. Any other state, or a
                // null result, goes straight to the reload.
                if (purchase != null && purchase.State == PurchaseState.Purchased)
                {
                    string id = purchase.Id;
                    string token = purchase.PurchaseToken;
                    PurchaseState state = purchase.State;
                    
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        await CrossInAppBilling.Current.FinalizePurchaseAsync(purchase.TransactionIdentifier);
                    }
                }

            }
            catch (InAppBillingPurchaseException error)
            {
                // An error not listed below leaves the message empty. The alert then falls back to
                // the enum name plus the exception text.
                string message = String.Empty;
                switch (error.PurchaseError)
                {
                    case PurchaseError.AppStoreUnavailable:
                        message = AppResource.String132;
                        break;
                    case PurchaseError.BillingUnavailable:
                        message = AppResource.String133;
                        break;
                    case PurchaseError.PaymentInvalid:
                        message = AppResource.String134;
                        break;
                    case PurchaseError.PaymentNotAllowed:
                        message = AppResource.String135;
                        break;
                    case PurchaseError.UserCancelled:
                        message = AppResource.String136;
                        break;
                }

                if (String.IsNullOrWhiteSpace(message))
                    await DisplayAlert(AppResource.String91, error.PurchaseError + " " + error.Message, "OK");
                else
                    await DisplayAlert(AppResource.String91, message, "OK");
            }
            catch (Exception ex)
            {
                await DisplayAlert(AppResource.String91, ex.Message, "OK");
            }
            finally
            {
                //disconnect
                await billing.DisconnectAsync();
                // Refresh only starts a background reload. Activity is hidden here at once, and
                // Refresh hides it again when the rows arrive.
                Refresh();
                Activity.IsVisible = false;
            }
            CrossInAppBilling.Dispose();
            return;
        }
        protected override void OnAppearing()
        {
            // Runs each time the page appears, so a changed colour scheme or status bar setting
            // takes effect on return.
            mainFrame.BorderColor = App.CombinazioneScelta.Cornici;
            App.SetStatusBar();
        }

        private async void ListViewInApp_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            try
            {
                if (sender is ListView listView)
                {
                    if (listView.SelectedItem != null)
                    {
                        var product = (purchaseItem)e.SelectedItem;
                        // The row is read from e before the selection is cleared. Clearing it lets
                        // the same row be tapped again. It also fires this handler again with a
                        // null selection, which the check above skips.
                        listView.SelectedItem = null;
                        await acquistaItemAsync(product.ProductId);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Shows the alert only when no loaded product is owned.
        /// </summary>
        async void AvvisaUsoAccountOriginario()
        {
            if(!AcquistiEffettuati)
            {
                await DisplayAlert(AppResource.String76, AppResource.String101, "OK");
            }
        }

        /// <summary>
        /// Row data bound to listViewInApp. NotPurchased and BuyString carry each row's purchase
        /// state.
        /// </summary>
        internal class purchaseItem
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string ProductId { get; set; }
            public string LocalizedPrice { get; set; }
            public string CurrencyCode { get; set; }
            public long MicrosPrice { get; set; } //this is not used with the new InAppbilling api
            public bool NotPurchased { get; set; }
            public string BuyString { get; set; }
            /// <summary>
            /// This is -1 for an id that is not in App.productIds, which would sort that row first.
            /// </summary>
            public int SortOrder { get; set; }

        }
    }
}

/*
 * Builds the app's tab bar from four tabs, each a navigation stack around one page with an icon
 * and a localized title, and turns off swipe paging on Android. Whenever the selected tab changes,
 * it broadcasts that tab's position through MessagingCenter so that other code can react.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using HeartRatePlusII.Resources;
using System.Resources;
using Xamarin.Forms.Xaml;


namespace HeartRatePlusII
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TabbedMainPage : Xamarin.Forms.TabbedPage
    {             
        
        public TabbedMainPage()
        {
            try{
                InitializeComponent();
                // With swiping off on Android, tabs change only through the tab bar.
                this.On< Xamarin.Forms.PlatformConfiguration.Android >().SetIsSwipePagingEnabled(false);


                // Wrapping each page in a NavigationPage gives every tab its own push/pop stack
                // and title bar.
                NavigationPage MainNav = new NavigationPage(new MainPage {})
                {
                    IconImageSource = "spillo.png",
                    Title = AppResource.String1
                };
                NavigationPage Arch = new NavigationPage(new Archivio())
                {
                    IconImageSource = "history.png",
                    Title = AppResource.String2
                };

                NavigationPage Impos = new NavigationPage(new Impostazioni())
                {
                    IconImageSource = "settings1.png",
                    Title = AppResource.String3
                };

                NavigationPage GuidaNav = new NavigationPage(new Guida())
                {
                    IconImageSource = "help.png",
                    Title = AppResource.String4
                };


                // The order of these adds sets both the tab order and the broadcast indices: 0
                // MainPage, 1 Archivio, 2 Impostazioni, 3 Guida.
                Children.Add(MainNav);
                Children.Add(Arch);
                Children.Add(Impos);
                Children.Add(GuidaNav);



                CurrentPageChanged += (object sender, EventArgs e) =>
                {
                    // The message name is the zero-based index as text, so selecting the third tab
                    // sends "2". Subscribers must listen for that exact string with TabbedMainPage
                    // as the sender type.
                    MessagingCenter.Send<TabbedMainPage>(this, Children.IndexOf(CurrentPage).ToString());
                };
            }
            catch (Exception){
            }
        }
    }
}

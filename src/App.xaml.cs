/*
 * Starts the app on the login page wrapped in a navigation page. The start, sleep and resume hooks
 * have no code, so lifecycle changes do nothing here.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace XamarinForms.LocationService
{
    public partial class App : Application
    {
        // The portal's two hosts; every post goes to these, so the phone stand-in can point them
        // at the portal stand-in.
        public static string LoginHost = "https://www.valletorbizsys.example";
        public static string ScanHost = "https://www.scanhost.example";

        public App()
        {
            InitializeComponent();

            MainPage = new NavigationPage(new Login());


        }

        protected override void OnStart()
        {
          
        }

        protected override void OnSleep()
        {
       
        }

        protected override void OnResume()
        {
           
        }
    }
}

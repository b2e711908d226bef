/*
 * Runs the login screen. On construction it reads a stored username from secure storage, shows the
 * location disclosure if no username is stored, requests camera and always-on location permission,
 * and goes to MainPage if a username was found. Otherwise the button posts the entered credentials
 * to the portal and, when the reply is a success, stores the username so later launches skip the
 * form.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace XamarinForms.LocationService
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Login : ContentPage
    {
        public Login()
        {
            InitializeComponent();
            // This async void call is not awaited, so the constructor returns before storage
            // reads, prompts and permission requests finish.
            checkIfUserExists();
        }
        public async void disclosure()
        {
            await DisplayAlert("GPS Disclosure", "This app collects location data to provide GPS information to the Valletor Admin portal even when the app is closed or not in use.", "ACCEPT");
        }

        public async void checkIfUserExists()
        {
            try
            {
                string username = await SecureStorage.GetAsync("username");
                if (username == "" || username == null)
                {
                    await DisplayAlert("GPS Disclosure", "This app collects location data to provide GPS information to the Valletor Admin portal even when the app is closed or not in use.", "ACCEPT");
                }

                // These run on every launch, for new and returning users alike, before the
                // stored-name check.
                await Permissions.RequestAsync<Permissions.Camera>();
                await Permissions.RequestAsync<Permissions.LocationAlways>();

                if (username != null)
                {
                    await DisplayAlert("Welcome!", "Welcome back " + username, "Continue");
                    // Replacing Application.Current.MainPage, not pushing a page, drops the
                    // navigation stack, so Back cannot return to login.
                    Application.Current.MainPage = new MainPage();
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

        }
        async void BtnLogin(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(Username.Text) || string.IsNullOrEmpty(Password.Text))
            {
                await DisplayAlert("Error", "Please key In all the details", "Cancel");
                return;
            }

            try
            {
                var formContent = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string,string>("username", Username.Text),
                    new KeyValuePair<string,string>("password", Password.Text)
                });

                var http = new HttpClient
                {
                    BaseAddress = new Uri(App.LoginHost),
                };


                HttpResponseMessage response = await http.PostAsync(App.LoginHost + "/unity/php/query_login.php", formContent);
                // The reply text must exactly equal one of the checked strings; any other text
                // matches neither branch and shows nothing.
                string res = response.Content.ReadAsStringAsync().Result;
                if (res == "login_failure" || res == "user_doesnt_exist")
                {
                    await DisplayAlert("Oppss!", "Wrong Email or Password!", "Cancel");
                }

                if (res == "login_success")
                {
                    // checkIfUserExists reads this key on the next launch; only the username is
                    // kept.
                    await SecureStorage.SetAsync("username", Username.Text);
                   
                    Application.Current.MainPage = new MainPage();


                 }
            }
            catch (Exception error)
            {
                Console.WriteLine(error);
                await DisplayAlert("Oppss!", "Could not reach the server!", "Cancel");
            }

        }

        async void TapGestureRecognizer_Tapped(object sender, System.EventArgs e)
        {
            
        }

    }
}

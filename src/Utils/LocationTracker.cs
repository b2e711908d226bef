/*
 * Sends the rider's position to the portal while attendance is on, as the GPS disclosure promises.
 * Every Interval it reads the position and posts the username, latitude and longitude as a form.
 * There is one tracker for the app: starting it again while it runs changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace XamarinForms.LocationService.Utils
{
    public static class LocationTracker
    {
        public static TimeSpan Interval = TimeSpan.FromSeconds(10);
        static CancellationTokenSource running;

        public static void Start()
        {
            if (running != null)
                return;
            running = new CancellationTokenSource();
            var token = running.Token;
            Device.StartTimer(Interval, () =>
            {
                if (token.IsCancellationRequested)
                    return false;
                sendLocation(token);
                return true;
            });
        }

        public static void Stop()
        {
            running?.Cancel();
            running = null;
        }

        private static async void sendLocation(CancellationToken token)
        {
            try
            {
                var location = await Geolocation.GetLocationAsync();
                var username = await SecureStorage.GetAsync("username");
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("username", username),
                    new KeyValuePair<string, string>("latitude", location.Latitude.ToString(CultureInfo.InvariantCulture)),
                    new KeyValuePair<string, string>("longitude", location.Longitude.ToString(CultureInfo.InvariantCulture))
                });

                var httpClient = new HttpClient { BaseAddress = new Uri(App.ScanHost) };
                await httpClient.PostAsync(App.ScanHost + "/unity/php/query_location.php", content, token);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
    }
}

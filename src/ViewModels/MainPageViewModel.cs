/*
 * Backs MainPage and its attendance switch. MainPage makes a new instance on every toggle, so the
 * tracking itself lives in the app's one LocationTracker.
 */
using XamarinForms.LocationService.Utils;

namespace XamarinForms.LocationService.ViewModels
{
    public class MainPageViewModel
    {
        public void OnStartClick()
        {
            LocationTracker.Start();
        }

        public void OnStopClick()
        {
            LocationTracker.Stop();
        }
    }
}

/*
 * Runs the rider's main screen. The constructor starts loading the branch list from the server and
 * restores the attendance switch from SecureStorage, without waiting for either. It then starts a
 * 2‑second timer that redraws the scanned‑items list for the current branch from the local SQLite
 * file. Tapping a branch sets selectedBank, which the scanner, manual entry and timer all read.
 * Each barcode is stored as a row with its branch. Save uploads every row as one text field.
 * Turning attendance off deletes all rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using System.IO;
using XamarinForms.LocationService.ViewModels;
using System.Net.Http;
using System.Diagnostics;
using Xamarin.Essentials;
using XamarinForms.LocationService.Utils;
using ZXing.Net.Mobile.Forms;
using System.Net.Http.Headers;
using SQLite;

namespace XamarinForms.LocationService
{
    public partial class MainPage : ContentPage
    {
        public static System.Threading.Timer timer;
        ZXingScannerPage scanPage;
        /// <summary>
        /// Stays empty until a branch is tapped. Manual entry and the timer refresh require a
        /// length above 1, so a one‑character name counts as no branch.
        /// </summary>
        private string selectedBank = "";
        /// <summary>
        /// Every database method opens and closes its own connection on this file in the personal documents
        /// folder.
        /// </summary>
        string databasePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "barcode.db3");

        public MainPage()
        {
            // This must run first so that ListView_BankName, ListView_ScanItmes and locationSwitch
            // exist before the async loaders and the timer assign to them.
            InitializeComponent();
            checkBankList(); 
            checkLocationToggle();
            // Passing true makes the timer callback keep returning true, so the refresh repeats
            // for as long as the app runs.
            RunTimer(true);
        }

        private async void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            // The items are the strings built in checkBankList, so ToString gives the branch
            // text exactly as the server sent it.
            selectedBank = e.Item.ToString();
            // "History" (true) only selects the branch; "Scan Barcode" (false) opens the scanner.
            bool answer = await DisplayAlert("Selected Branch", "Would u like to see the history or scan a barcode?", "History", "Scan Barcode");
            if (!answer)
            {
                // In continuous mode the scanner waits 3000 ms between results, so a code held in
                // view is not read again within that time.
                var options = new ZXing.Mobile.MobileBarcodeScanningOptions()
                {
                    DelayBetweenContinuousScans = 3000
                };

                scanPage = new ZXingScannerPage(options);
                // The scan callback shows the alert through BeginInvokeOnMainThread, but it writes
                // to the database directly. Results of one character are not stored. The branch
                // used is whatever selectedBank holds when the scan arrives.
                scanPage.OnScanResult += (result) =>
                {
                    Device.BeginInvokeOnMainThread(async () => {
                        await DisplayAlert("Scanned Barcode", result.Text, "OK");
                    });

                    if(result.Text.Length > 1)
                    {
                        addDatabase(selectedBank, result.Text);
                    }
                };
                // The scanner is pushed as a modal page in a navigation page, whose Done pops it.
                scanPage.ToolbarItems.Add(new ToolbarItem("Done", null, async () => await Navigation.PopModalAsync()));
                await Navigation.PushModalAsync(new NavigationPage(scanPage));
            }
        }

        private async void OnScannedItemTapped(object sender, ItemTappedEventArgs e)
        {
            bool answer = await DisplayAlert("Question?", "Would u like to delete this item?", "Yes", "No");
            if (answer)
            {
                try
                {
                    // Only the first row with the tapped code in the selected branch is deleted.
                    using var connection = new SQLiteConnection(databasePath, true);
                    var barcode = e.Item.ToString();
                    connection.Delete(connection.Table<BarcodeScannedItems>().First(c => c.bankName == selectedBank && c.barcodeScanned == barcode));
                    readDatabase(selectedBank);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
        }

        private async void OnToggledAttendance(object sender, ToggledEventArgs e)
        {
            MainPageViewModel mainPage_ViewModel = new MainPageViewModel();
            if (e.Value)
            {
                mainPage_ViewModel.OnStartClick();
                // "On" is the only value checkLocationToggle restores, so storing it makes
                // tracking resume on the next launch.
                await SecureStorage.SetAsync("LocationToggle", "On");

                // This call is async void and is not awaited, so the toggle handler goes on before
                // the post finishes.
                syncAttendanceToServer("on");
            }
            else
            {
                mainPage_ViewModel.OnStopClick();
                await SecureStorage.SetAsync("LocationToggle", "Off");

                syncAttendanceToServer("off");

                // Every stored row is deleted here, for all branches, so scans that were not saved
                // are lost when attendance is turned off.
                DeleteDatabase();
            }
        }

        private async void checkLocationToggle()
        {
            var locationToggle = await SecureStorage.GetAsync("LocationToggle");
            // A missing key on first run, or "Off", leaves the switch off.
            if (locationToggle == "On")
            {
                // Create "locationSwitch" in the xaml page. 
                locationSwitch.Toggled += (sender, e) =>
                {
                    Console.WriteLine("Switch.Toggled event sent");
                };
                // Setting IsToggled raises the XAML Toggled handler too, so restoring the switch
                // also starts the view model and posts "on" again.
                locationSwitch.IsToggled = true;
            }
        }

        private async void checkBankList()
        {
            try
            {
                var username = await SecureStorage.GetAsync("username");

                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("username", username)
                });

                var httpClient = new HttpClient { BaseAddress = new Uri(App.ScanHost) };
                var response = await httpClient.PostAsync(App.ScanHost + "/unity/php/query_bankList.php", content);
                // Brackets are removed and the rest is split on commas. For example, "[A,B]"
                // becomes "A,B" and then the items "A" and "B". Quotes or spaces are kept as they
                // are. An empty reply yields one empty item.
                var responseString = response.Content.ReadAsStringAsync().Result.Replace("[", "").Replace("]", "");

                String[] substrings = responseString.Split(',');
                ObservableCollection<string> bankNames = new ObservableCollection<string>();
                foreach (var substring in substrings)
                {
                    bankNames.Add(substring);
                }
                ListView_BankName.ItemsSource = bankNames;
            }
            catch (Exception e)
            {
                // Any failure is only logged, and the branch list stays unset.
                Console.WriteLine(e);
            }
        }

        private async void AddManualBarcode(object sender, EventArgs e)
        {
            var result = await DisplayPromptAsync("Add barcode manually!", "Type the Barcode and press ok to add.");
            // DisplayPromptAsync returns null on cancel and empty text for a blank entry. Both add
            // nothing.
            if (!string.IsNullOrEmpty(result))
            {
                if (selectedBank.Length > 1)
                {
                    Console.WriteLine("------------------------------ "+selectedBank);
                    addDatabase(selectedBank, result);
                }else
                {
                    await DisplayAlert("No Branch Selected", "Please select a branch from the list assigned!", "Okay");
                }
            }
        }

        private async void syncAttendanceToServer(string status)
        {
            try
            {
                // If no username is stored, ToString throws. The catch logs it and nothing is
                // posted.
                var username = await SecureStorage.GetAsync("username");
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("username", username.ToString()),
                    new KeyValuePair<string, string>("status", status)
                });

                var httpClient = new HttpClient { BaseAddress = new Uri(App.ScanHost) };
                // The reply is never read, so only exceptions show up, and only in the log.
                await httpClient.PostAsync(App.ScanHost + "/unity/php/query_attendance.php", content);
            }catch(Exception e)
            {
                Console.WriteLine(e);
            }
            
        }

        //Handler For Bardcode Scanner
        void addDatabase(String bankName, String barcodeValue)
        {
            try
            {
                using SQLiteConnection con = new SQLiteConnection(databasePath, true);

                // CreateTable creates the table if it is missing, so the first insert works on a
                // new file.
                con.CreateTable<BarcodeScannedItems>();
                // The new id is the highest existing id plus one. An empty table gives 1, and rows
                // 1 to 3 give 4. After DeleteAll, ids start again at 1.
                var barcode = con.Table<BarcodeScannedItems>().OrderByDescending(c => c.id).FirstOrDefault();

                var newBarcode = new BarcodeScannedItems
                {
                    id = (barcode == null) ? (1) : (barcode.id + 1),
                    bankName = bankName,
                    barcodeScanned = barcodeValue

                };

                con.Insert(newBarcode);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

        }

        public void DeleteDatabase()
        {
            try
            {
                using SQLiteConnection con = new SQLiteConnection(databasePath, true);

                con.DeleteAll<BarcodeScannedItems>();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
        public void RunTimer(bool repeat)
        {
            // Device.StartTimer reschedules while the callback returns true. Each call captures
            // its own repeat flag, so RunTimer(false) runs one tick and stops without affecting a
            // running true timer.
            Device.StartTimer(new TimeSpan(0, 0, 2), () =>
            {
                if (repeat)
                {
                    if (selectedBank.Length > 1)
                    {
                        // The callback runs on the UI thread, so readDatabase can replace
                        // ItemsSource. New scans show within about 2 seconds.
                        readDatabase(selectedBank);
                        Console.WriteLine("Updating Scan Item");
                    }

                    return true;
                }
                else
                {
                    return false;
                }
            });
        }

        private void readDatabase(string bankName)
        {
            try
            {
                //Get data from a particular branch
                using var connection = new SQLiteConnection(databasePath, true);
                // The whole table is loaded, and rows are kept by exact, case‑sensitive branch
                // equality.
                var storedItems = connection.Table<BarcodeScannedItems>().ToList();
                ObservableCollection<String> barcodes = new ObservableCollection<String>();

                for (int i = 0; i < storedItems.Count; i++)
                {
                    if (storedItems[i].bankName == bankName)
                        barcodes.Add(storedItems[i].barcodeScanned);
                }
                ListView_ScanItmes.ItemsSource = barcodes;

            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

        }

        private async void saveDatabase(object sender, EventArgs e)
        {
            try
            {
                var username = await SecureStorage.GetAsync("username");

                using var connection = new SQLiteConnection(databasePath, true);
                var storedItems = connection.Table<BarcodeScannedItems>().ToList();
                string scannedItems = "";

                for (int i = 0; i < storedItems.Count; i++)
                {
                    // Rows (A,111) and (B,222) produce "A-111,B-222,", which ends with a comma.
                    // Rows stay in the table after upload.
                    scannedItems += storedItems[i].bankName + "-" + storedItems[i].barcodeScanned + ",";
                }
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("username", username.ToString()),
                    new KeyValuePair<string, string>("scanneditems", scannedItems)
                });

                var httpClient = new HttpClient { BaseAddress = new Uri(App.ScanHost) };
                var response = await httpClient.PostAsync(App.ScanHost + "/unity/php/query_riderScanItems_Xam.php", content);
                response.EnsureSuccessStatusCode();
            }catch (Exception ex)
            {
                Console.WriteLine(ex);
                await DisplayAlert("Upload Failed", "Your scans were not saved!", "OK");
            }
        }

        private async void CallForHelp(object sender, EventArgs e)
        {
            // Only the texts "CALL" and "MESSAGE" are acted on. Any other choice, or dismissing
            // the sheet, does nothing.
            string action = await DisplayActionSheet("SOS", "CANCEL", null, "CALL", "MESSAGE");
            if (action == "CALL")
            {
                PhoneDialer.Open("+600300000000");
            }
            if (action == "MESSAGE")
            {
                // A cancelled prompt gives null, which still goes into the post below.
                string result = await DisplayPromptAsync("MESSAGE", "Type in and send your message!");
                Console.WriteLine("Message Typed: " + result);
                try
                {
                    var username = await SecureStorage.GetAsync("username");

                    var content = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("username", username.ToString()),
                        new KeyValuePair<string, string>("ridermessage", result)
                    });

                    var httpClient = new HttpClient { BaseAddress = new Uri(App.ScanHost) };
                    var response = await httpClient.PostAsync(App.ScanHost + "/unity/php/query_messages.php", content);
                    var responseString = response.Content.ReadAsStringAsync().Result;
                    // Only the exact reply "message_sent" shows the confirmation. Any other reply
                    // shows nothing.
                    if (responseString == "message_sent")
                    {
                        await DisplayAlert("MESSAGE SENT", "Your message was sent successfully!", "OK");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
        }
    }
}

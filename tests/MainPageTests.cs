using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SkiaSharp;
using Xamarin.Essentials;
using Xunit;
using XamarinForms.LocationService.Utils;
using ZXing;
using ZXing.Common;

namespace Tests
{
    public class MainPageTests
    {
        [Fact]
        public void BranchListIsTheRidersOwn()
        {
            using (var rider = Rider.SignedIn("bob"))
                rider.WaitFor("list: [Public Bank Cheras]\nlist:\n");
        }

        [Fact]
        public void AttendanceOnIsStoredAndPostedAndOffDeletesEveryScan()
        {
            using (var rider = Rider.SignedIn("alice"))
            {
                rider.Add("CIMB Bangsar", "111");
                rider.Do("switch on");
                rider.WaitFor("portal: attendance alice: on");
                Assert.Equal("On", rider.Stored("LocationToggle"));
                rider.Do("switch off");
                rider.WaitFor("portal: attendance alice: off");
                Assert.Equal("Off", rider.Stored("LocationToggle"));
                // Switching off deletes every row, including the one added above.
                Assert.Empty(rider.Rows());

                // Attendance is left on across a relaunch, so after the welcome alert the switch
                // must come back on from the stored setting.
                rider.Do("switch on");
                rider.Launch();
                rider.Do("answer Continue");
                rider.WaitFor("switch on");
            }
        }

        [Fact]
        public void PositionsReachThePortalOnlyWhileAttendanceIsOn()
        {
            // A one-second period lets several posts happen within seconds; the field is static,
            // so it stays at one second for later tests in the same process.
            LocationTracker.Interval = TimeSpan.FromSeconds(1);
            StandIn.Position = new Location(1.5, 103.75);
            using (var rider = Rider.SignedIn("alice"))
            {
                rider.Do("switch on");
                rider.WaitFor("portal: location alice: 1.5,103.75");
                // The one-second wait lets a post already under way land before counting. 2.5
                // seconds then spans more than two periods, so a timer still running would add a
                // record.
                rider.Do("switch off", "wait 1");
                var sent = rider.Portal.Records.Count(record => record.StartsWith("location"));
                Thread.Sleep(2500);
                Assert.Equal(sent, rider.Portal.Records.Count(record => record.StartsWith("location")));
            }
        }

        [Fact]
        public void ScannerStoresEachCodeUnderTheTappedBranchButNotOneCharacter()
        {
            using (var rider = Rider.SignedIn("alice"))
            {
                var camera = Directory.CreateDirectory(Path.Combine(rider.Data, "camera")).FullName;
                // The frames are read in name order, a, b and then c. The one-character code "7"
                // is still shown in an alert but must not be stored.
                Photograph(Path.Combine(camera, "a.png"), "CODE-111");
                Photograph(Path.Combine(camera, "b.png"), "CODE-222");
                Photograph(Path.Combine(camera, "c.png"), "7");
                rider.Do("tap CIMB Bangsar");
                rider.WaitFor("!! alert \"Selected Branch\": Would u like to see the history or scan a barcode?");
                rider.Do("answer Scan Barcode");
                Assert.Equal("== ZXingScannerPage ==", rider.Page);
                // Waiting for the last alert means the earlier ones have been printed, so
                // CODE-222's alert must be on screen too.
                rider.WaitFor("!! alert \"Scanned Barcode\": 7");
                Assert.Contains("!! alert \"Scanned Barcode\": CODE-222", rider.Screen);
                rider.Do("press Done");
                Assert.Equal("== MainPage ==", rider.Page);
                Assert.Equal(new[] { "CIMB Bangsar-CODE-111", "CIMB Bangsar-CODE-222" }, rider.Rows());
            }
        }

        static void Photograph(string file, string code)
        {
            var image = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = new EncodingOptions { Width = 200, Height = 200 } }.Write(code);
            using (var bitmap = new SKBitmap(new SKImageInfo(image.Width, image.Height, SKColorType.Bgra8888, SKAlphaType.Premul)))
            {
                Marshal.Copy(image.Pixels, 0, bitmap.GetPixels(), image.Pixels.Length);
                File.WriteAllBytes(file, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            }
        }

        [Fact]
        public void ManualCodeNeedsABranchAndSomeText()
        {
            using (var rider = Rider.SignedIn("alice"))
            {
                // A code typed before any branch is tapped is refused with the No Branch Selected
                // alert.
                rider.Do("press +", "answer 999");
                rider.WaitFor("!! alert \"No Branch Selected\"");
                rider.Do("answer Okay");
                rider.Add("Maybank Jalan Ipoh", "999");
                // An empty answer and a cancelled prompt both add nothing, so only the one row
                // remains.
                rider.Do("press +", "answer ", "press +", "cancel");
                Assert.Equal(new[] { "Maybank Jalan Ipoh-999" }, rider.Rows());
            }
        }

        [Fact]
        public void ScannedListShowsOnlyTheSelectedBranchsCodes()
        {
            using (var rider = Rider.SignedIn("alice"))
            {
                rider.Add("Maybank Jalan Ipoh", "111");
                rider.Add("CIMB Bangsar", "222");
                // The list shows only the codes of the branch in use. Choosing History for Maybank
                // must switch it to 111.
                rider.WaitFor("list: [222]\nbutton Home");
                rider.Do("tap Maybank Jalan Ipoh", "answer History");
                rider.WaitFor("list: [111]\nbutton Home");
                rider.Do("wait 5");
                // After five quiet seconds, no database file may still be open.
                Assert.Equal(0, rider.OpenDatabaseFiles());
            }
        }

        [Fact]
        public void TappedCodeIsDeletedOnYesAndKeptOnNo()
        {
            using (var rider = Rider.SignedIn("alice"))
            {
                rider.Add("Maybank Jalan Ipoh", "111");
                rider.Add("Maybank Jalan Ipoh", "222");
                rider.WaitFor("list: [111] [222]");
                // Answering No keeps both rows, and Yes deletes only the tapped code.
                rider.Do("tap 111", "answer No");
                Assert.Equal(2, rider.Rows().Count);
                rider.Do("tap 111", "answer Yes");
                Assert.Equal(new[] { "Maybank Jalan Ipoh-222" }, rider.Rows());
                rider.WaitFor("list: [222]\nbutton Home");
            }
        }

        [Fact]
        public void SaveSendsEveryRowWithTheUsernameAndKeepsThem()
        {
            using (var rider = Rider.SignedIn("alice"))
            {
                rider.Add("Maybank Jalan Ipoh", "111");
                rider.Add("CIMB Bangsar", "222");
                rider.Do("press Save");
                // The rows arrive as branch-code pairs, each followed by a comma, and stay stored
                // after the upload.
                rider.WaitFor("portal: scanned items alice: Maybank Jalan Ipoh-111,CIMB Bangsar-222,");
                Assert.Equal(2, rider.Rows().Count);
                // With the portal closed, the next Save must report a failure.
                rider.Portal.Dispose();
                rider.Do("press Save");
                rider.WaitFor("!! alert \"Upload Failed\"");
            }
        }

        [Fact]
        public void SosCallDialsTheHelpLine()
        {
            using (var rider = Rider.SignedIn("alice"))
            {
                // Cancelling the SOS choice must dial nothing.
                rider.Do("press SOS", "cancel");
                Assert.DoesNotContain("dialling", rider.Screen);
                rider.Do("press SOS", "answer CALL");
                rider.WaitFor("dialling +600300000000");
            }
        }

        [Fact]
        public void SosMessageReachesThePortalAndIsConfirmed()
        {
            using (var rider = Rider.SignedIn("alice"))
            {
                rider.Do("press SOS", "answer MESSAGE", "answer help me");
                rider.WaitFor("portal: message alice: help me");
                rider.WaitFor("!! alert \"MESSAGE SENT\"");
            }
        }
    }
}

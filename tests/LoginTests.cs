/*
 * Drives the app's login screen as a rider and checks the text that the phone and the portal
 * print. On a first launch the GPS disclosure must come before any permission request. A right
 * password stores the username and opens MainPage. An empty field, a wrong password and an unknown
 * rider leave the Login page with nothing stored. A stored username skips the disclosure and gives
 * a welcome-back alert instead.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    public class LoginTests
    {
        [Fact]
        public void FirstLaunchShowsTheDisclosureThenAsksForBothPermissions()
        {
            using (var rider = new Rider())
            {
                rider.WaitFor("!! alert \"GPS Disclosure\"");
                // Checked before ACCEPT is answered, so a permission request printed ahead of the
                // disclosure's answer fails here.
                Assert.DoesNotContain("permission requested", rider.Screen);
                rider.Do("answer ACCEPT");
                rider.WaitFor("permission requested: Camera (granted)");
                rider.WaitFor("permission requested: LocationAlways (granted)");
                Assert.Equal("== Login ==", rider.Page);
            }
        }

        [Fact]
        public void RightPasswordStoresTheUsernameAndOpensMainPage()
        {
            using (var rider = new Rider())
            {
                rider.Do("answer ACCEPT", "type Username bob", "type Password bob456", "press Login");
                rider.WaitFor("== MainPage ==");
                Assert.Equal("bob", rider.Stored("username"));
            }
        }

        [Fact]
        public void EmptyFieldWrongPasswordAndUnknownRiderAreRefused()
        {
            using (var rider = new Rider())
            {
                rider.Do("answer ACCEPT", "type Username alice", "press Login");
                rider.WaitFor("!! alert \"Error\": Please key In all the details");
                rider.Do("answer Cancel", "type Password bob456", "press Login");
                rider.WaitFor("portal: login alice: login_failure");
                rider.Do("answer Cancel", "type Username carol", "press Login");
                rider.WaitFor("portal: login carol: user_doesnt_exist");
                // The wait lets the last refusal's alert be printed. The empty field gives the
                // Error alert, while the wrong password and the unknown rider each give one Oppss!
                // alert, which makes the count of two.
                rider.Do("wait 1");
                Assert.Equal(2, rider.Screen.Split('\n').Count(line => line.StartsWith("!! alert \"Oppss!\"")));
                Assert.Null(rider.Stored("username"));
                Assert.Equal("== Login ==", rider.Page);
            }
        }

        [Fact]
        public void ReturningRiderIsWelcomedBackWithoutTheDisclosure()
        {
            using (var rider = new Rider("username=alice"))
            {
                rider.WaitFor("!! alert \"Welcome!\": Welcome back alice");
                rider.Do("answer Continue");
                rider.WaitFor("== MainPage ==");
                Assert.Contains("permission requested: LocationAlways (granted)", rider.Screen);
                Assert.DoesNotContain("GPS Disclosure", rider.Screen);
            }
        }
    }
}

/*
 * Stand-in for the Xamarin.Essentials device APIs that the app calls, used by the phone stand-in and
 * the tests in place of the package's assembly, which throws off a device. Secure storage is a file in
 * the phone's data folder, permission requests are printed and granted, the dialler prints the number
 * and the position comes from a setting.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>The phone stand-in's settings for these APIs.</summary>
    public static class StandIn
    {
        public static string DataFolder = ".";
        public static Location Position = new Location(3.139, 101.6869);
        public static Action<string> Print = Console.WriteLine;
    }

    public static class SecureStorage
    {
        static readonly object gate = new object();
        static string FilePath => Path.Combine(StandIn.DataFolder, "securestorage.txt");

        static string[] Lines() => File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0];

        public static Task<string> GetAsync(string key)
        {
            lock (gate)
            {
                var line = Lines().LastOrDefault(l => l.StartsWith(key + "="));
                return Task.FromResult(line?.Substring(key.Length + 1));
            }
        }

        public static Task SetAsync(string key, string value)
        {
            lock (gate)
            {
                File.WriteAllLines(FilePath, Lines().Where(l => !l.StartsWith(key + "=")).Concat(new[] { key + "=" + value }));
                return Task.CompletedTask;
            }
        }
    }

    public enum PermissionStatus { Granted }

    public static class Permissions
    {
        public abstract class BasePermission { }
        public class Camera : BasePermission { }
        public class LocationAlways : BasePermission { }

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            StandIn.Print("permission requested: " + typeof(TPermission).Name + " (granted)");
            return Task.FromResult(PermissionStatus.Granted);
        }
    }

    public static class PhoneDialer
    {
        public static void Open(string number) => StandIn.Print("dialling " + number);
    }

    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public static class Geolocation
    {
        public static Task<Location> GetLocationAsync() => Task.FromResult(StandIn.Position);
    }
}

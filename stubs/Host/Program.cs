/*
 * Starts the app in the phone stand-in and reads the rider's commands from standard input, one a
 * line. Settings, each from the command line or else the environment: --data DIR (PHONE_DATA), the
 * phone's files; --portal URL (PHONE_PORTAL), the portal address; --position LAT,LON
 * (PHONE_POSITION), where the phone is.
 */
using System;
using System.Globalization;
using System.IO;
using Xamarin.Essentials;

namespace Host
{
    static class Program
    {
        static void Main(string[] args)
        {
            string Setting(string name, string fallback)
            {
                var i = Array.IndexOf(args, "--" + name);
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : Environment.GetEnvironmentVariable("PHONE_" + name.ToUpperInvariant()) ?? fallback;
            }

            var position = Setting("position", "3.139,101.6869").Split(',');
            StandIn.Position = new Location(double.Parse(position[0], CultureInfo.InvariantCulture), double.Parse(position[1], CultureInfo.InvariantCulture));
            Console.WriteLine("phone stand-in; commands: " + Phone.Commands);
            using (var phone = new Phone(Path.GetFullPath(Setting("data", "phone-data")), Setting("portal", "http://127.0.0.1:5080"), Console.WriteLine))
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    if (line.Trim() != "")
                        phone.Do(line);
            }
        }
    }
}

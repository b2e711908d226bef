/*
 * Test harness that drives the app through one simulated rider. Each Rider gets its own temporary
 * data folder, seeds its secure-storage file, starts a Portal on a free loopback port, and
 * launches a Phone whose printed lines build up a shared screen log. Tests send commands with Do,
 * poll that log with WaitFor, and check state with Stored and Rows. Parallel test runs are turned
 * off, and LocationTracker and SecureStorage are reached statically.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Host;
using Server;
using SQLite;
using Xamarin.Essentials;
using Xunit;
using XamarinForms.LocationService;
using XamarinForms.LocationService.Utils;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A rider's phone with its own data folder, talking to the portal stand-in on a free loopback port.</summary>
    sealed class Rider : IDisposable
    {
        public readonly string Data = Directory.CreateTempSubdirectory("rider").FullName;
        public readonly Portal Portal;
        readonly List<string> screen = new List<string>();
        Phone phone;

        /// <summary>Launches the app with the given key=value lines in secure storage.</summary>
        public Rider(params string[] stored)
        {
            // Binding to port 0 makes the OS pick a free port, which is read back and released so
            // the Portal can take it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Portal = new Portal(port, Path.Combine(AppContext.BaseDirectory, "riders.txt"), Print);
            File.WriteAllLines(Path.Combine(Data, "securestorage.txt"), stored);
            Launch();
        }

        /// <summary>A returning rider past the welcome, on MainPage with the branches listed.</summary>
        public static Rider SignedIn(string name)
        {
            // A stored username makes the launch open on the returning-rider prompt instead of
            // first-time setup.
            var rider = new Rider("username=" + name);
            rider.WaitFor("Welcome back");
            rider.Do("answer Continue");
            rider.WaitFor("list: [");
            return rider;
        }

        public void Launch()
        {
            // Relaunching keeps the data folder but clears the log, so WaitFor and Page only see
            // output from the new launch.
            phone?.Dispose();
            LocationTracker.Stop();
            lock (screen) screen.Clear();
            phone = new Phone(Data, Portal.Address, Print);
        }

        void Print(string line)
        {
            // Writers lock the list so that lines added by the app and portal never overlap a
            // Screen read during polling.
            lock (screen) screen.Add(line);
        }

        public string Screen
        {
            get { lock (screen) return string.Join("\n", screen); }
        }

        /// <summary>
        /// Last throws if no "== " heading has been printed yet.
        /// </summary>
        public string Page => Screen.Split('\n').Last(line => line.StartsWith("== "));

        public void Do(params string[] commands)
        {
            foreach (var command in commands)
                phone.Do(command);
        }

        /// <summary>Selects the branch and types the code in through "+".</summary>
        public void Add(string branch, string code) => Do("tap " + branch, "answer History", "press +", "answer " + code);

        public void WaitFor(string text)
        {
            // Polls up to 150 times at 100 ms, roughly 15 seconds, before the assertion reports
            // the whole screen.
            for (var tries = 0; tries < 150 && !Screen.Contains(text); tries++)
                Thread.Sleep(100);
            Assert.Contains(text, Screen);
        }

        public string Stored(string key) => SecureStorage.GetAsync(key).Result;

        /// <summary>The stored scans as Branch-Code.</summary>
        public List<string> Rows()
        {
            using (var db = new SQLiteConnection(Path.Combine(Data, "Documents", "barcode.db3")))
            {
                // An empty table-info result means the app never created the table, so there are
                // no rows.
                if (db.GetTableInfo(nameof(BarcodeScannedItems)).Count == 0)
                    return new List<string>();
                // For example, bankName "North" with barcodeScanned "123" gives "North-123".
                return db.Table<BarcodeScannedItems>().ToList().Select(row => row.bankName + "-" + row.barcodeScanned).ToList();
            }
        }

        /// <summary>How many files this process holds open on the app's SQLite file.</summary>
        public int OpenDatabaseFiles() =>
            Directory.GetFileSystemEntries("/proc/self/fd").Count(fd => new FileInfo(fd).LinkTarget?.EndsWith("barcode.db3") == true);

        public void Dispose()
        {
            // The phone is disposed before its folder is deleted.
            phone.Dispose();
            LocationTracker.Stop();
            Portal.Dispose();
            Directory.Delete(Data, true);
        }
    }
}

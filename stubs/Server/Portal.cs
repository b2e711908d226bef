/*
 * Stand-in for the company portal, a server that can't be had here. It listens on 127.0.0.1 and
 * answers the app's form posts from a data file of riders: logins, each rider's branches, and the
 * attendance, scanned items, positions and SOS messages it gets, each of which it prints and keeps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Server
{
    public class Portal : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, string[]> riders;
        readonly Action<string> print;

        /// <summary>What the portal was told, oldest first, as printed.</summary>
        public readonly ConcurrentQueue<string> Records = new ConcurrentQueue<string>();

        public string Address { get; }

        public Portal(int port, string ridersFile, Action<string> print)
        {
            this.print = print;
            riders = File.ReadLines(ridersFile).Where(l => l.Trim() != "" && !l.StartsWith("#"))
                .Select(l => l.Split('|')).ToDictionary(fields => fields[0]);
            Address = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                var form = body.Split('&').Select(pair => pair.Split('=')).Where(pair => pair.Length == 2)
                    .ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => WebUtility.UrlDecode(pair[1]));
                var reply = Answer(Path.GetFileName(context.Request.Url.AbsolutePath), name => form.TryGetValue(name, out var value) ? value : "");
                if (reply == null)
                    context.Response.StatusCode = 404;
                var bytes = Encoding.UTF8.GetBytes(reply ?? "");
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        string Answer(string script, Func<string, string> field)
        {
            var username = field("username");
            riders.TryGetValue(username, out var rider);
            switch (script)
            {
                case "query_login.php":
                    return Record("login", username, rider == null ? "user_doesnt_exist" : rider[1] == field("password") ? "login_success" : "login_failure");
                case "query_bankList.php":
                    return "[" + (rider == null ? "" : rider[2]) + "]";
                case "query_attendance.php":
                    Record("attendance", username, field("status"));
                    return "";
                case "query_riderScanItems_Xam.php":
                    Record("scanned items", username, field("scanneditems"));
                    return "";
                case "query_location.php":
                    Record("location", username, field("latitude") + "," + field("longitude"));
                    return "";
                case "query_messages.php":
                    Record("message", username, field("ridermessage"));
                    return "message_sent";
                default:
                    return null;
            }
        }

        string Record(string what, string username, string value)
        {
            var record = what + " " + username + ": " + value;
            Records.Enqueue(record);
            print("portal: " + record);
            return value;
        }

        public void Dispose() => listener.Close();
    }
}

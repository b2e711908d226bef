/*
 * Stand-in for the phone and the Xamarin.Forms platform, which are not rebuilt here. It gives
 * Xamarin.Forms its platform services on one UI thread with a dispatcher, starts the app's own App,
 * prints the screen as text whenever it changes, and every alert, action sheet and prompt with its
 * choices, and acts as the rider through the commands of Do.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing.Net.Mobile.Forms;
using XamarinForms.LocationService;

namespace Host
{
    public class Phone : IPlatformServices, ISystemResourcesProvider, IDisposable
    {
        public const string Commands = "type PLACEHOLDER TEXT | press BUTTON | switch on|off | tap ROW | answer CHOICE-OR-TEXT | cancel | back | wait SECONDS";

        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly List<object> dialogs = new List<object>();
        readonly Action<string> print;
        readonly Thread ui;
        long lastWork = Environment.TickCount64;
        bool busy;
        Page shownPage;
        string shownScreen;

        /// <summary>Starts the app on a phone whose files live in dataFolder, talking to the portal at portal.</summary>
        public Phone(string dataFolder, string portal, Action<string> print)
        {
            this.print = print;
            // The app keeps its SQLite file in the documents folder, which lies under HOME.
            Directory.CreateDirectory(Path.Combine(dataFolder, "Documents"));
            Environment.SetEnvironmentVariable("HOME", dataFolder);
            StandIn.DataFolder = dataFolder;
            StandIn.Print = print;
            ZXingScannerPage.CameraFolder = Path.Combine(dataFolder, "camera");
            App.LoginHost = App.ScanHost = portal;
            ui = new Thread(Run) { IsBackground = true };
            ui.Start();
            Post(Launch);
            Settle();
        }

        void Launch()
        {
            Device.PlatformServices = this;
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(this);
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) =>
                Open(alert, $"alert \"{alert.Title}\": {alert.Message}" + Choices(alert.Accept, alert.Cancel)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, sheet) =>
                Open(sheet, $"sheet \"{sheet.Title}\":" + Choices(new[] { sheet.Cancel, sheet.Destruction }.Concat(sheet.Buttons).ToArray())));
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, prompt) =>
                Open(prompt, $"prompt \"{prompt.Title}\": {prompt.Message} (answer TEXT or cancel)"));
            new App();
        }

        static string Choices(params string[] choices) => string.Concat(choices.Where(c => c != null).Select(c => " [" + c + "]"));

        void Open(object dialog, string text)
        {
            dialogs.Add(dialog);
            print("!! " + text);
        }

        /// <summary>Acts as the rider for one command line and waits until the app is quiet again.</summary>
        public void Do(string line)
        {
            print("> " + line);
            var words = line.Trim().Split(new[] { ' ' }, 2);
            var rest = words.Length > 1 ? words[1] : "";
            if (words[0] == "wait")
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest)));
            else
                Post(() => Act(words[0], rest));
            Settle();
        }

        void Act(string verb, string rest)
        {
            switch (verb)
            {
                case "type":
                    var words = rest.Split(new[] { ' ' }, 2);
                    Find<Entry>(e => e.Placeholder == words[0]).Text = words.Length > 1 ? words[1] : "";
                    break;
                case "press":
                    var tool = shownPage.ToolbarItems.FirstOrDefault(t => t.Text == rest);
                    if (tool != null)
                        ((IMenuItemController)tool).Activate();
                    else
                        Find<Button>(b => b.Text == rest).SendClicked();
                    break;
                case "switch":
                    Find<Switch>(s => true).IsToggled = rest == "on";
                    break;
                case "tap":
                    var list = Find<ListView>(l => Rows(l).Contains(rest));
                    list.NotifyRowTapped(Rows(list).IndexOf(rest), null);
                    break;
                case "answer":
                case "cancel":
                    Answer(verb == "answer" ? rest : null);
                    break;
                case "back":
                    if (shownPage.Navigation.ModalStack.Count > 0)
                        shownPage.Navigation.PopModalAsync();
                    break;
                default:
                    print("commands: " + Commands);
                    break;
            }
        }

        T Find<T>(Func<T, bool> match) where T : Element =>
            shownPage.Descendants().OfType<T>().FirstOrDefault(match) ?? throw new InvalidOperationException("no such " + typeof(T).Name + " on the screen");

        static List<string> Rows(ListView list) => (list.ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>()).Select(r => r.ToString()).ToList();

        void Answer(string choice)
        {
            var dialog = dialogs.LastOrDefault() ?? throw new InvalidOperationException("no dialog is open");
            dialogs.Remove(dialog);
            if (dialog is AlertArguments alert)
                alert.SetResult(choice != null && choice == alert.Accept);
            else if (dialog is ActionSheetArguments sheet)
                sheet.SetResult(choice ?? sheet.Cancel);
            else
                ((PromptArguments)dialog).SetResult(choice);
        }

        /// <summary>Shows the top page as a platform would, and prints it when it has changed.</summary>
        void Render()
        {
            var main = Application.Current?.MainPage;
            if (main == null)
                return;
            var page = main.Navigation.ModalStack.LastOrDefault() ?? main;
            if (page is NavigationPage navigation)
                page = navigation.CurrentPage;
            if (page != shownPage)
            {
                shownPage?.SendDisappearing();
                shownPage = page;
                for (Element shown = page; shown is VisualElement visual; shown = shown.Parent)
                    visual.IsPlatformEnabled = true;
                page.SendAppearing();
            }
            var screen = "== " + page.GetType().Name + " ==";
            foreach (var tool in page.ToolbarItems)
                screen += "\ntoolbar " + tool.Text;
            foreach (var element in page.Descendants())
            {
                if (element is Entry entry)
                    screen += $"\nentry {entry.Placeholder}: " + (entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text);
                else if (element is Button button)
                    screen += "\nbutton " + button.Text;
                else if (element is Switch toggle)
                    screen += "\nswitch " + (toggle.IsToggled ? "on" : "off");
                else if (element is ListView list)
                    screen += "\nlist:" + Choices(Rows(list).ToArray());
            }
            if (screen != shownScreen)
                print(shownScreen = screen);
        }

        void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new Dispatcher(this));
            foreach (var work in queue.GetConsumingEnumerable())
            {
                busy = true;
                try
                {
                    work();
                    Render();
                }
                catch (Exception e)
                {
                    print(e.Message);
                }
                busy = false;
                lastWork = Environment.TickCount64;
            }
        }

        void Post(Action work)
        {
            lastWork = Environment.TickCount64;
            if (!queue.IsAddingCompleted)
                queue.TryAdd(work);
        }

        /// <summary>Waits until the UI thread has had nothing to do for 700 ms.</summary>
        void Settle()
        {
            do Thread.Sleep(100);
            while (busy || queue.Count > 0 || Environment.TickCount64 - lastWork < 700);
        }

        public void Dispose()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
            queue.CompleteAdding();
            ui.Join();
        }

        class Dispatcher : SynchronizationContext
        {
            readonly Phone phone;

            public Dispatcher(Phone phone) => this.phone = phone;

            public override void Post(SendOrPostCallback callback, object state) => phone.Post(() => callback(state));
        }

        public bool IsInvokeRequired => Thread.CurrentThread != ui;

        public void BeginInvokeOnMainThread(Action action) => Post(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback) =>
            Task.Delay(interval).ContinueWith(_ => Post(() =>
            {
                if (callback())
                    StartTimer(interval, callback);
            }));

        public string RuntimePlatform => Device.Android;

        public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        /// <summary>
        /// Every NamedSize gives 14 in this stub, while a real platform gives the named sizes
        /// different values, so fonts sized by name all come out the same here.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;

        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// Returns an empty SizeRequest instead of measuring the native control as a real platform
        /// does, so no view gets a measured size here.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();

        /// <summary>
        /// An empty dictionary, without the system styles a real platform supplies.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();

        /// <summary>
        /// Only prints, where a real platform hands the URI to another app.
        /// </summary>
        public void OpenUriAction(Uri uri) => print("opening " + uri);

        /// <summary>
        /// Only prints, where a real platform ends the app; the UI thread here keeps running.
        /// </summary>
        public void QuitApplication() => print("the app quits");

        /// <summary>
        /// Throws where a real platform returns a ticker, so any animation the app starts fails
        /// with this message, which the UI loop prints.
        /// </summary>
        public Ticker CreateTicker() => throw new NotSupportedException("no animations on the phone stand-in");

        /// <summary>
        /// This and the three members below throw, where a real platform computes the hash,
        /// downloads the stream or opens isolated storage.
        /// </summary>
        public string GetHash(string input) => throw new NotSupportedException();

        public string GetMD5Hash(string input) => throw new NotSupportedException();

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
    }
}

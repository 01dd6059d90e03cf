// Stand-in for the phone itself: this console program plays the phone's part. It reads the app's manifests,
// starts the app at its start page and prints the screen (the current page's view models with their
// properties, lists and commands). It then reads one action a line from standard input, as a user taps,
// types, presses back, locks the screen or starts the app from a tile. Actions run on the UI thread.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Devices;
using Microsoft.Live;
using Microsoft.Live.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;
using PhoneSdk;
using Telerik.Windows.Controls;

namespace PhoneHost
{
    public static class Program
    {
        private const string Usage = "actions: tap Target.Command [argument], set Target.Property value, back, lock, unlock, "
            + "tiles, launch N, agent, wait N, quit";
        private static readonly XNamespace XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";
        /// <summary>
        /// Only a DataContext written exactly as {Binding Name, Source={StaticResource Locator}},
        /// with Path= optional, is recognised. A phone honours any binding form, such as one with
        /// further settings or in element syntax, and this host does not see those view models.
        /// </summary>
        private static readonly Regex LocatorBinding = new Regex(@"^\{Binding\s+(?:Path=)?(\w+)\s*,\s*Source=\{StaticResource Locator\}\}$");
        private static readonly Regex ListItem = new Regex(@"^(\w+)\[(\d+)\]$");
        private static readonly Dispatcher Ui = Deployment.Current.Dispatcher;

        // The view models on screen, by class name and by the name of the page element that binds them.
        private static readonly Dictionary<string, object> Screen = new Dictionary<string, object>();

        public static void Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--gpodder")
                {
                    IsolatedStorageSettings.ApplicationSettings["GPodderBaseUrl"] = args[i + 1];
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }
            }

            Start(AppManifests.StartPage());
            PrintScreen();
            string line;
            while ((line = MessageBox.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length > 0)
                {
                    Console.WriteLine("> " + line);
                    Do(line);
                }
            }
            Quit();
        }

        private static PhoneApplicationFrame Frame
        {
            get { return (PhoneApplicationFrame)Application.Current.RootVisual; }
        }

        private static void Do(string line)
        {
            string verb = FirstWord(line, out string rest);
            switch (verb)
            {
                case "tap":
                case "set":
                    string target = FirstWord(rest, out string value);
                    int dot = target.IndexOf('.');
                    if (dot < 1)
                    {
                        Console.WriteLine("which? " + verb + " Target.Member ...");
                        return;
                    }
                    string name = target.Substring(0, dot), member = target.Substring(dot + 1);
                    if (verb == "tap")
                        OnUi(() => Tap(name, member, value.Length == 0 ? null : value));
                    else
                        OnUi(() => Set(name, member, value));
                    break;
                case "back":
                    if (!Frame.CanGoBack)
                        Quit();
                    OnUi(() => Frame.GoBack());
                    break;
                case "lock":
                    OnUi(() => Frame.RaiseObscured());
                    break;
                case "unlock":
                    OnUi(() => Frame.RaiseUnobscured());
                    break;
                case "tiles":
                    PrintTiles();
                    return;
                case "launch":
                    var tiles = ShellTile.ActiveTiles.Select(t => t.NavigationUri.OriginalString).ToList();
                    if (NowPlayingAddress() != null)
                        tiles.Add(NowPlayingAddress());
                    if (!int.TryParse(rest, out int n) || n < 0 || n >= tiles.Count)
                    {
                        Console.WriteLine("no tile " + rest + " (" + tiles.Count + " pinned)");
                        return;
                    }
                    Close();
                    string address = tiles[n];
                    Start(address == "/" ? AppManifests.StartPage() : address);
                    break;
                case "agent":
                    RunAgent();
                    break;
                case "wait":
                    double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds);
                    Thread.Sleep(TimeSpan.FromSeconds(seconds));
                    break;
                case "quit":
                    Quit();
                    break;
                default:
                    Console.WriteLine(Usage);
                    return;
            }
            Settle();
            PrintScreen();
        }

        private static string FirstWord(string text, out string rest)
        {
            int space = text.IndexOf(' ');
            rest = space < 0 ? string.Empty : text.Substring(space + 1).Trim();
            return space < 0 ? text : text.Substring(0, space);
        }

        // A fresh start of the app: a new App object, Launching, and the frame at the given page.
        private static void Start(string page)
        {
            OnUi(() =>
            {
                Activator.CreateInstance(AppManifests.EntryPointType());
                PhoneApplicationService.Current.RaiseLaunching();
                Frame.Navigate(new Uri(page, UriKind.Relative));
            });
            Settle();
        }

        // The app ends as the phone ends it: Closing, then the process (here: its objects) goes.
        private static void Close()
        {
            OnUi(() =>
            {
                PhoneApplicationService.Current.RaiseClosing();
                (Application.Current.Resources.TryGetValue("Locator", out object locator) ? locator as IDisposable : null)?.Dispose();
            });
            Messenger.Reset();
        }

        private static void Quit()
        {
            Close();
            Environment.Exit(0);
        }

        private static void RunAgent()
        {
            var task = ScheduledActionService.GetActions<PeriodicTask>().FirstOrDefault();
            if (task == null)
            {
                Console.WriteLine("no periodic task is registered");
                return;
            }
            Console.WriteLine("[phone] running the agent of " + task.Name);
            ScheduledActionService.LaunchForTest(task.Name, TimeSpan.Zero);
            if (!ScheduledActionService.WaitForAgent(TimeSpan.FromMinutes(2)))
                Console.WriteLine("[phone] the agent did not complete");
        }

        // Lets the work that the action queued on the UI thread run before the screen is read.
        private static void Settle()
        {
            // The screen is read after two 100 ms pauses, each ended by an empty call on the UI
            // thread. Work that completes later, such as a download on another thread, is missing
            // from this print, whereas a phone's screen updates whenever that work lands.
            for (int i = 0; i < 2; i++)
            {
                Thread.Sleep(100);
                Ui.Invoke(() => { });
            }
        }

        private static void OnUi(Action action)
        {
            Ui.Invoke(() =>
            {
                // An exception from the action is printed here, and the host carries on. On a
                // phone, an exception left unhandled on the UI thread goes to
                // Application.UnhandledException and ends the app unless it is marked handled.
                // TargetInvocationException layers from reflection calls are peeled so the inner
                // message shows.
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    while (e is TargetInvocationException && e.InnerException != null)
                        e = e.InnerException;
                    Console.WriteLine("error: " + e.Message);
                }
            });
        }

        private static object Target(string name)
        {
            if (Screen.TryGetValue(name, out object vm))
                return vm;
            throw new InvalidOperationException("no " + name + " on screen (" + string.Join(", ", Screen.Keys) + ")");
        }

        private static PropertyInfo Member(object vm, string name)
        {
            return vm.GetType().GetProperty(name) ?? throw new InvalidOperationException(vm.GetType().Name + " has no " + name);
        }

        private static void Tap(string name, string member, string argument)
        {
            object vm = Target(name);
            var command = Member(vm, member).GetValue(vm) as ICommand
                ?? throw new InvalidOperationException(member + " is not a command");
            Type parameterType = CommandParameterType(command.GetType());
            // Tap runs the command itself rather than a control raising it. A parameter a phone
            // control would supply, such as list tap event arguments, is built from the argument
            // text, and a Live sign-in parameter comes from SignInButton.SignIn rather than from a
            // user signing in through the button.
            object parameter = parameterType == typeof(LiveConnectSessionChangedEventArgs)
                ? SignInButton.SignIn()
                : argument == null ? null : Argument(vm, argument, parameterType);
            if (!command.CanExecute(parameter))
            {
                Console.WriteLine(member + " cannot run now");
                return;
            }
            command.Execute(parameter);
        }

        private static void Set(string name, string member, string value)
        {
            object vm = Target(name);
            // "A.B" sets B of the object in A, as a page binds FeedDetailsViewModel.Username; "List[i].B" that of item i.
            for (int dot; (dot = member.IndexOf('.')) > 0; member = member.Substring(dot + 1))
            {
                string step = member.Substring(0, dot);
                vm = ListItem.IsMatch(step) ? Argument(vm, step, typeof(object)) : Member(vm, step).GetValue(vm);
            }
            var property = Member(vm, member);
            // Set assigns the property directly by reflection, bypassing any control and its
            // binding, so a converter or validation that the page's binding would apply does not
            // run here.
            property.SetValue(vm, Argument(vm, value, property.PropertyType));
        }

        // RelayCommand<T> takes a T; other commands say nothing of their parameter.
        private static Type CommandParameterType(Type type)
        {
            for (; type != null; type = type.BaseType)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition().Name == "RelayCommand`1")
                    return type.GetGenericArguments()[0];
            }
            return null;
        }

        // "List[i]" is item i of the view model's list List, as the parameter type wants it; else a literal.
        private static object Argument(object vm, string text, Type type)
        {
            var match = ListItem.Match(text);
            IEnumerable list = null;
            if (match.Success && vm.GetType().GetProperty(match.Groups[1].Value) is PropertyInfo listProperty)
                list = AsList(listProperty.GetValue(vm));
            if (list == null)
                return Convert(text, type);

            int index = int.Parse(match.Groups[2].Value);
            var items = list.Cast<object>().ToList();
            if (index >= items.Count)
                throw new InvalidOperationException(match.Groups[1].Value + " has " + items.Count + " items");
            object item = items[index];
            if (type == typeof(RadDataBoundListBoxItem))
                return new RadDataBoundListBoxItem(item);
            if (type == null || type == typeof(ListBoxItemTapEventArgs))
                return new ListBoxItemTapEventArgs(new RadDataBoundListBoxItem(item));
            return item;
        }

        private static object Convert(string text, Type type)
        {
            if (type == null || type == typeof(object))
                return int.TryParse(text, out int i) ? i : bool.TryParse(text, out bool b) ? b : text;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (type == typeof(string))
                return text;
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static void PrintScreen()
        {
            OnUi(() =>
            {
                Screen.Clear();
                var frame = Frame;
                var page = frame.Content as PhoneApplicationPage;
                Console.WriteLine("== " + frame.CurrentSource);
                if (page != null && page.DataContext != null)
                {
                    Screen[page.DataContext.GetType().Name] = page.DataContext;
                    PrintViewModel(page.DataContext.GetType().Name, page.DataContext);
                }
                foreach (var element in BoundElements(frame.CurrentSource))
                {
                    object vm = Locator(element.Value);
                    if (vm == null)
                        continue;
                    Screen[element.Key] = vm;
                    Screen[vm.GetType().Name] = vm;
                    PrintViewModel(element.Key + ": " + vm.GetType().Name, vm);
                }
                Console.WriteLine("==");
            });
        }

        // The page's named elements that bind a Locator view model: element name -> Locator property.
        private static IEnumerable<KeyValuePair<string, string>> BoundElements(Uri source)
        {
            if (source == null)
                yield break;
            string path = source.OriginalString.Split('?')[0].TrimStart('/');
            string file = Path.Combine(AppContext.BaseDirectory, path);
            if (!File.Exists(file))
                yield break;
            // Page XAML is read as a file from the output folder, whereas a phone loads it from
            // the app package. A page whose file is not copied there shows only its DataContext
            // view model.
            foreach (var element in XDocument.Load(file).Root.Descendants())
            {
                string name = (string)element.Attribute(XamlNs + "Name");
                var match = LocatorBinding.Match((string)element.Attribute("DataContext") ?? string.Empty);
                if (name != null && match.Success)
                    yield return new KeyValuePair<string, string>(name, match.Groups[1].Value);
            }
        }

        private static object Locator(string property)
        {
            object locator = Application.Current.Resources["Locator"];
            return locator.GetType().GetProperty(property)?.GetValue(locator);
        }

        private static void PrintViewModel(string header, object vm)
        {
            Console.WriteLine("-- " + header);
            var lists = new List<string>();
            var commands = new List<string>();
            foreach (var property in vm.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length > 0 || property.DeclaringType.Assembly.GetName().Name.StartsWith("GalaSoft"))
                    continue;
                try
                {
                    object value = property.GetValue(vm);
                    IEnumerable list;
                    if (value is ICommand command)
                        commands.Add("  " + property.Name + CanExecute(command));
                    else if ((list = AsList(value)) != null)
                        lists.Add(ListText(property.Name, list));
                    else
                        Console.WriteLine("  " + property.Name + " = " + Short(value) + Details(value));
                }
                catch (Exception e)
                {
                    Console.WriteLine("  " + property.Name + " = error: " + (e.InnerException ?? e).Message);
                }
            }
            lists.ForEach(Console.WriteLine);
            commands.ForEach(Console.WriteLine);
        }

        private static string CanExecute(ICommand command)
        {
            try
            {
                return command.CanExecute(null) ? "" : " (disabled)";
            }
            catch (Exception)
            {
                return " (takes an argument)";
            }
        }

        // Lists are enumerables other than text, and collection views (their View).
        private static IEnumerable AsList(object value)
        {
            if (value == null || value is string)
                return null;
            if (value is IEnumerable list)
                return list;
            return value.GetType().GetProperty("View")?.GetValue(value) as IEnumerable;
        }

        private static string ListText(string name, IEnumerable list)
        {
            var text = new StringBuilder();
            int index = 0;
            foreach (object item in list)
                text.Append("\n    [" + index++ + "] " + Short(item) + Details(item));
            return "  " + name + " (" + index + ")" + text;
        }

        // An item's counts and flags that are set: "NewEpisodeCount=2 Refreshing".
        private static string Details(object item)
        {
            if (item == null || item is string || item is Uri || item.GetType().IsValueType)
                return string.Empty;
            var text = new StringBuilder();
            foreach (var property in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                Type type = property.PropertyType;
                if (property.GetIndexParameters().Length > 0 || !(type == typeof(bool) || type == typeof(int) || type == typeof(long) || type.IsEnum))
                    continue;
                object value;
                try
                {
                    value = property.GetValue(item);
                }
                catch (Exception)
                {
                    continue;
                }
                if (value is bool flag)
                {
                    if (flag && !property.Name.StartsWith("IsInDesignMode"))
                        text.Append(" " + property.Name);
                }
                else if (System.Convert.ToInt64(value) != 0)
                {
                    text.Append(" " + property.Name + "=" + value);
                }
            }
            return text.Length > 160 ? "  " + text.ToString(0, 160).Trim() + "..." : text.Length > 0 ? "  " + text.ToString().Trim() : string.Empty;
        }

        // A value in one short line: text quoted, objects by their Title, Name or Caption, else by ToString or their
        // first text property.
        private static string Short(object value)
        {
            if (value == null)
                return "null";
            string text;
            if (value is string s)
                text = "\"" + s + "\"";
            else if (value is IFormattable || value is Uri || value is bool || value.GetType().IsPrimitive)
                text = System.Convert.ToString(value, CultureInfo.InvariantCulture);
            else
            {
                var label = new[] { "Title", "Name", "Caption" }
                    .Select(n => value.GetType().GetProperty(n))
                    .FirstOrDefault(p => p != null && p.PropertyType == typeof(string) && p.GetIndexParameters().Length == 0);
                text = label != null ? (string)label.GetValue(value) ?? "null" : value.ToString();
                if (text == value.GetType().FullName)
                {
                    label = value.GetType().GetProperties().FirstOrDefault(p => p.PropertyType == typeof(string) && p.GetIndexParameters().Length == 0);
                    text = label != null ? (string)label.GetValue(value) ?? "null" : text;
                }
            }
            text = text.Replace('\r', ' ').Replace('\n', ' ');
            return text.Length > 80 ? text.Substring(0, 77) + "..." : text;
        }

        private static void PrintTiles()
        {
            int index = 0;
            foreach (var tile in ShellTile.ActiveTiles)
                Console.WriteLine("[" + index++ + "] " + tile.NavigationUri + "  " + TileText(tile));
            if (index == 0)
                Console.WriteLine("no tiles pinned");
            if (NowPlayingAddress() != null)
                Console.WriteLine("[" + index + "] " + NowPlayingAddress() + "  now playing " + Short(MediaHistory.Instance.NowPlaying.Title));
        }

        // The music hub's now-playing item starts the app at its start page with the item's PlayerContext as the query.
        private static string NowPlayingAddress()
        {
            var item = MediaHistory.Instance.NowPlaying;
            if (item == null)
                return null;
            return AppManifests.StartPage() + (item.PlayerContext.Count == 0 ? "" : "?" + string.Join("&", item.PlayerContext.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value))));
        }

        private static string TileText(ShellTile tile)
        {
            return "count " + (tile.Data.Count?.ToString() ?? "-") + ", title " + Short(tile.Data.Title);
        }
    }
}

// Stand-in for Microsoft.Phone.Controls.PhoneApplicationFrame: loads a page from its .xaml file beside the
// program (root element type, DataContext bound through a static resource), keeps the back stack and calls
// the pages' navigation overrides; Obscured/Unobscured are raised by the host (lock screen).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Navigation;
using System.Xml.Linq;

namespace Microsoft.Phone.Controls
{
    public class ObscuredEventArgs : EventArgs
    {
        public ObscuredEventArgs(bool isLocked)
        {
            IsLocked = isLocked;
        }

        public bool IsLocked { get; private set; }
    }

    public class PhoneApplicationFrame : UIElement
    {
        private static readonly Regex binding = new Regex(
            @"^\{Binding\s+(?:Path=)?([\w.]+)\s*,\s*Source=\{StaticResource\s+(\w+)\}\s*\}$");

        private readonly Stack<Entry> backStack = new Stack<Entry>();

        public event NavigatedEventHandler Navigated;

        public event EventHandler<ObscuredEventArgs> Obscured;

        public event EventHandler Unobscured;

        /// <summary>The page shown now.</summary>
        public object Content { get; private set; }

        public Uri CurrentSource { get; private set; }

        public bool CanGoBack
        {
            get { return backStack.Count > 0; }
        }

        /// <summary>As on the phone, the navigation happens later, on the UI thread.</summary>
        public bool Navigate(Uri source)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => NavigateNow(source));
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack)
                throw new InvalidOperationException("No entry in the back stack.");
            Deployment.Current.Dispatcher.BeginInvoke(GoBackNow);
        }

        public void RaiseObscured()
        {
            var handler = Obscured;
            // IsLocked is always true here, where the phone passes false when something other than
            // the lock screen, such as a call, covers the app.
            if (handler != null)
                handler(this, new ObscuredEventArgs(true));
        }

        public void RaiseUnobscured()
        {
            var handler = Unobscured;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// No Navigating event is raised and no OnNavigatingFrom is called before the page changes,
        /// so a navigation cannot be cancelled as it can on the phone.
        /// </summary>
        private void NavigateNow(Uri source)
        {
            var page = LoadPage(source);
            var leaving = Content as PhoneApplicationPage;
            if (leaving != null)
            {
                leaving.NavigatedFrom(new NavigationEventArgs(page, source, NavigationMode.New));
                backStack.Push(new Entry { Page = leaving, Source = CurrentSource });
            }
            Show(page, source, NavigationMode.New);
        }

        private void GoBackNow()
        {
            if (backStack.Count == 0)
                return;
            var entry = backStack.Pop();
            var leaving = Content as PhoneApplicationPage;
            var leavingSource = CurrentSource;
            if (leaving != null)
            {
                leaving.NavigatedFrom(new NavigationEventArgs(entry.Page, entry.Source, NavigationMode.Back));
                leaving.RemovedFromJournal(new JournalEntryRemovedEventArgs(leavingSource));
            }
            Show(entry.Page, entry.Source, NavigationMode.Back);
        }

        private void Show(PhoneApplicationPage page, Uri source, NavigationMode mode)
        {
            Content = page;
            CurrentSource = source;
            var args = new NavigationEventArgs(page, source, mode);
            var handler = Navigated;
            if (handler != null)
                handler(this, args);
            page.NavigatedTo(args);
        }

        private static PhoneApplicationPage LoadPage(Uri source)
        {
            var parts = source.OriginalString.Split(new[] { '?' }, 2);
            var path = Path.Combine(AppContext.BaseDirectory, parts[0].TrimStart('/'));
            var root = XDocument.Load(path).Root;

            var page = (PhoneApplicationPage)Activator.CreateInstance(PageType(root.Name));
            var dataContext = (string)root.Attribute("DataContext");
            if (dataContext != null)
                page.DataContext = Evaluate(dataContext);
            page.NavigationContext = new NavigationContext(ParseQuery(parts.Length > 1 ? parts[1] : ""));
            return page;
        }

        /// <summary>The root element's type from its clr-namespace (e.g. views:BasePhoneApplicationPage), looked up in the loaded assemblies.</summary>
        private static Type PageType(XName name)
        {
            var ns = name.NamespaceName;
            if (!ns.StartsWith("clr-namespace:"))
                throw new InvalidOperationException("Unknown page element " + name);
            var typeName = ns.Substring("clr-namespace:".Length).Split(';')[0] + "." + name.LocalName;
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
            if (type == null)
                throw new TypeLoadException("Page type not found: " + typeName);
            return type;
        }

        /// <summary>{Binding X, Source={StaticResource Key}}: property path X of the application resource Key.</summary>
        private static object Evaluate(string expression)
        {
            var match = binding.Match(expression.Trim());
            if (!match.Success)
                throw new NotSupportedException("Unsupported DataContext: " + expression);
            object value = Application.Current.Resources[match.Groups[2].Value];
            foreach (var property in match.Groups[1].Value.Split('.'))
                value = value.GetType().GetProperty(property).GetValue(value);
            return value;
        }

        private static IDictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>();
            foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var keyValue = pair.Split(new[] { '=' }, 2);
                result[Uri.UnescapeDataString(keyValue[0])] = keyValue.Length > 1 ? Uri.UnescapeDataString(keyValue[1]) : "";
            }
            return result;
        }

        private sealed class Entry
        {
            public PhoneApplicationPage Page;

            public Uri Source;
        }
    }
}

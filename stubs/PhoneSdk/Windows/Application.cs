// Stand-in for Silverlight's System.Windows.Application: the running app object, its resources and
// the content files shipped beside it (read from the program's folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Resources;

namespace System.Windows
{
    public class Application
    {
        public Application()
        {
            Current = this;
            Resources = new Dictionary<object, object>();
        }

        public static Application Current { get; private set; }

        public Dictionary<object, object> Resources { get; private set; }

        public UIElement RootVisual { get; set; }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            // Only a plain path under the program's folder is read here, while Silverlight also
            // resolves "Assembly;component/path" URIs to resources built into an assembly.
            var path = Path.Combine(AppContext.BaseDirectory, uriResource.OriginalString.TrimStart('/'));
            return File.Exists(path) ? new StreamResourceInfo(File.OpenRead(path), null) : null;
        }

        internal static bool RaiseUnhandledException(Exception exception)
        {
            var handler = Current == null ? null : Current.UnhandledException;
            if (handler == null)
                return false;
            // When no handler sets Handled, the callers here only print the exception, while the
            // phone closes the app.
            var args = new ApplicationUnhandledExceptionEventArgs(exception, false);
            handler(Current, args);
            return args.Handled;
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; set; }

        public bool Handled { get; set; }
    }

    /// <summary>Base of what can be shown: the frame, pages and their elements.</summary>
    public class UIElement
    {
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream, string contentType)
        {
            Stream = stream;
            ContentType = contentType;
        }

        public Stream Stream { get; private set; }

        public string ContentType { get; private set; }
    }
}

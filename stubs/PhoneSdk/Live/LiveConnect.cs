// Stand-in for the Live SDK (Microsoft.Live): the cloud drive client, working on a folder "clouddrive" in the
// isolated store that stands for the user's cloud storage; results are shaped as the service answers
// (dictionaries with id, name, type; a listing under "data"). Completed events come on a worker thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Live
{
    public enum LiveConnectSessionStatus
    {
        Unknown,
        Connected,
        NotConnected
    }

    public enum OverwriteOption
    {
        DoNotOverwrite,
        Overwrite,
        Rename
    }

    public sealed class LiveConnectSession
    {
    }

    public class LiveConnectSessionChangedEventArgs : EventArgs
    {
        public LiveConnectSessionChangedEventArgs(LiveConnectSessionStatus status, LiveConnectSession session)
        {
            Status = status;
            Session = session;
        }

        public LiveConnectSessionStatus Status { get; private set; }

        public LiveConnectSession Session { get; private set; }
    }

    public class LiveOperationCompletedEventArgs : EventArgs
    {
        public LiveOperationCompletedEventArgs(IDictionary<string, object> result, Exception error)
        {
            Result = result;
            Error = error;
        }

        public IDictionary<string, object> Result { get; private set; }

        public Exception Error { get; private set; }
    }

    public class LiveDownloadCompletedEventArgs : EventArgs
    {
        public LiveDownloadCompletedEventArgs(Stream result, Exception error)
        {
            Result = result;
            Error = error;
        }

        public Stream Result { get; private set; }

        public Exception Error { get; private set; }
    }

    public class LiveConnectClient
    {
        private const string DriveRoot = "clouddrive";
        private const string RootPath = "me/skydrive";

        public LiveConnectClient(LiveConnectSession session)
        {
            if (session == null)
                throw new ArgumentNullException("session");
            Session = session;
        }

        public LiveConnectSession Session { get; private set; }

        public event EventHandler<LiveOperationCompletedEventArgs> GetCompleted;

        public event EventHandler<LiveOperationCompletedEventArgs> PostCompleted;

        public event EventHandler<LiveOperationCompletedEventArgs> UploadCompleted;

        public event EventHandler<LiveDownloadCompletedEventArgs> DownloadCompleted;

        /// <summary>Lists a folder: "me/skydrive/files" or "folder.X/files", optionally "?filter=folders".</summary>
        public void GetAsync(string path)
        {
            Complete(() => GetCompleted, () =>
            {
                var parts = path.Split(new[] { '?' }, 2);
                // Only filter=folders is looked at here, and other query options such as limit,
                // offset or sort_by are ignored, where the service applies them.
                var foldersOnly = parts.Length > 1 && parts[1].Split('&').Contains("filter=folders");
                if (!parts[0].EndsWith("/files"))
                    throw new NotSupportedException("Only folder listings are supported: " + path);
                var folder = FolderPath(parts[0].Substring(0, parts[0].Length - "/files".Length));
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!store.DirectoryExists(folder))
                        throw new LiveConnectException("resource_not_found", "The folder " + path + " does not exist.");
                    var data = store.GetDirectoryNames(folder + "/*")
                        .Select(name => (object)Item("folder", Relative(folder, name), name)).ToList();
                    if (!foldersOnly)
                        data.AddRange(store.GetFileNames(folder + "/*").Select(name => (object)Item("file", Relative(folder, name), name)));
                    return new Dictionary<string, object> { { "data", data } };
                }
            });
        }

        /// <summary>Creates a folder named body["name"] in the folder given by path.</summary>
        public void PostAsync(string path, IDictionary<string, object> body)
        {
            Complete(() => PostCompleted, () =>
            {
                var parent = FolderPath(path);
                var name = (string)body["name"];
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!store.DirectoryExists(parent))
                        throw new LiveConnectException("resource_not_found", "The folder " + path + " does not exist.");
                    var folder = parent + "/" + name;
                    if (store.DirectoryExists(folder) || store.FileExists(folder))
                        throw new LiveConnectException("resource_already_exists", "The name " + name + " is already in use.");
                    store.CreateDirectory(folder);
                    return Item("folder", Relative(parent, name), name);
                }
            });
        }

        public void UploadAsync(string path, string fileName, Stream inputStream, OverwriteOption option)
        {
            Complete(() => UploadCompleted, () =>
            {
                var folder = FolderPath(path);
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!store.DirectoryExists(folder))
                        throw new LiveConnectException("resource_not_found", "The folder " + path + " does not exist.");
                    var file = folder + "/" + fileName;
                    // Rename is treated like DoNotOverwrite here, so an existing name fails with
                    // resource_already_exists, where the service stores the upload under a new
                    // name.
                    if (store.FileExists(file) && option != OverwriteOption.Overwrite)
                        throw new LiveConnectException("resource_already_exists", "The file " + fileName + " already exists.");
                    using (var output = store.OpenFile(file, FileMode.Create, FileAccess.Write))
                        inputStream.CopyTo(output);
                    return Item("file", Relative(folder, fileName), fileName);
                }
            });
        }

        /// <summary>Downloads "file.X/content".</summary>
        public void DownloadAsync(string path)
        {
            Task.Run(() =>
            {
                Stream result = null;
                Exception error = null;
                try
                {
                    if (!path.StartsWith("file.") || !path.EndsWith("/content"))
                        throw new NotSupportedException("Only file contents can be downloaded: " + path);
                    var file = DriveRoot + "/" + path.Substring("file.".Length, path.Length - "file.".Length - "/content".Length);
                    using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (!store.FileExists(file))
                            throw new LiveConnectException("resource_not_found", "The file " + path + " does not exist.");
                        var copy = new MemoryStream();
                        using (var input = store.OpenFile(file, FileMode.Open, FileAccess.Read))
                            input.CopyTo(copy);
                        copy.Position = 0;
                        result = copy;
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
                var handler = DownloadCompleted;
                if (handler != null)
                    handler(this, new LiveDownloadCompletedEventArgs(result, error));
            });
        }

        private void Complete(Func<EventHandler<LiveOperationCompletedEventArgs>> handlerOf, Func<IDictionary<string, object>> operation)
        {
            Task.Run(() =>
            {
                IDictionary<string, object> result = null;
                Exception error = null;
                try
                {
                    result = operation();
                }
                catch (Exception e)
                {
                    error = e;
                }
                var handler = handlerOf();
                if (handler != null)
                    handler(this, new LiveOperationCompletedEventArgs(result, error));
            });
        }

        /// <summary>The store folder for "me/skydrive" (the root, made on first use) or a folder id.</summary>
        private static string FolderPath(string id)
        {
            if (id == RootPath)
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                    store.CreateDirectory(DriveRoot);
                return DriveRoot;
            }
            if (id.StartsWith("folder."))
                return DriveRoot + "/" + id.Substring("folder.".Length);
            throw new LiveConnectException("request_url_invalid", "Unknown folder " + id);
        }

        private static string Relative(string folder, string name)
        {
            return folder == DriveRoot ? name : folder.Substring(DriveRoot.Length + 1) + "/" + name;
        }

        /// <summary>
        /// Items carry only id, name and type here, where the service also sends fields such as
        /// parent_id and size.
        /// </summary>
        private static Dictionary<string, object> Item(string type, string relativePath, string name)
        {
            return new Dictionary<string, object>
            {
                { "id", type + "." + relativePath },
                { "name", name },
                { "type", type }
            };
        }
    }

    public class LiveConnectException : Exception
    {
        public LiveConnectException(string errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; private set; }
    }
}

namespace Microsoft.Live.Controls
{
    /// <summary>Stand-in for the sign-in button: signing in always succeeds with a new session.</summary>
    public static class SignInButton
    {
        /// <summary>
        /// This returns a connected session at once, where the real sign-in button is a control
        /// that asks the user to sign in and then raises its SessionChanged event.
        /// </summary>
        public static LiveConnectSessionChangedEventArgs SignIn()
        {
            return new LiveConnectSessionChangedEventArgs(LiveConnectSessionStatus.Connected, new LiveConnectSession());
        }
    }
}

// Stand-in for Microsoft.Phone.BackgroundTransfer.BackgroundTransferRequest: a real HTTP download into
// DownloadLocation in the isolated store, on a device on Wi-Fi and external power (no preference waits).
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Phone.BackgroundTransfer
{
    /// <summary>
    /// This stub lacks the library class's UploadLocation, Headers and two-Uri constructor, so it
    /// cannot upload or send custom headers.
    /// </summary>
    public sealed class BackgroundTransferRequest
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();

        public BackgroundTransferRequest(Uri requestUri)
        {
            RequestUri = requestUri;
            RequestId = Guid.NewGuid().ToString();
            Method = "GET";
        }

        public event EventHandler<BackgroundTransferEventArgs> TransferStatusChanged;
        public event EventHandler<BackgroundTransferEventArgs> TransferProgressChanged;

        public Uri RequestUri { get; private set; }
        public string RequestId { get; private set; }
        public string Method { get; set; }
        public string Tag { get; set; }
        public Uri DownloadLocation { get; set; }
        public TransferPreferences TransferPreferences { get; set; }
        public TransferStatus TransferStatus { get; internal set; }
        public int StatusCode { get; private set; }
        public Exception TransferError { get; private set; }
        public long BytesReceived { get; private set; }
        public long TotalBytesToReceive { get; private set; }

        internal void Cancel()
        {
            cancel.Cancel();
        }

        /// <summary>Transfers, reporting progress about four times a second, and completes with the outcome.</summary>
        internal async Task Download()
        {
            if (cancel.IsCancellationRequested)
                return;
            SetStatus(TransferStatus.Transferring);
            try
            {
                // Any Method string is sent as given, while the phone's transfer service accepts
                // only GET and POST.
                using (var response = await Http.SendAsync(new HttpRequestMessage(new HttpMethod(Method), RequestUri), HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                {
                    StatusCode = (int)response.StatusCode;
                    TotalBytesToReceive = response.Content.Headers.ContentLength ?? 0;
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException("The server answered " + StatusCode + " " + response.ReasonPhrase + ".");
                    using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                    using (var file = store.CreateFile(DownloadLocation.OriginalString.TrimStart('/')))
                    using (var body = await response.Content.ReadAsStreamAsync(cancel.Token))
                    {
                        var buffer = new byte[65536];
                        var lastReport = DateTime.UtcNow;
                        int read;
                        while ((read = await body.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0)
                        {
                            await file.WriteAsync(buffer, 0, read, cancel.Token);
                            BytesReceived += read;
                            if (DateTime.UtcNow - lastReport > TimeSpan.FromMilliseconds(250))
                            {
                                lastReport = DateTime.UtcNow;
                                TransferProgressChanged?.Invoke(this, new BackgroundTransferEventArgs(this));
                            }
                        }
                    }
                }
                TransferProgressChanged?.Invoke(this, new BackgroundTransferEventArgs(this));
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                return;
            }
            catch (Exception e)
            {
                TransferError = e;
            }
            SetStatus(TransferStatus.Completed);
        }

        private void SetStatus(TransferStatus status)
        {
            TransferStatus = status;
            TransferStatusChanged?.Invoke(this, new BackgroundTransferEventArgs(this));
        }
    }
}

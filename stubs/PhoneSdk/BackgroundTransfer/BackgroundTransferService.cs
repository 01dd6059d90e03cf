// Stand-in for Microsoft.Phone.BackgroundTransfer.BackgroundTransferService: the phone's download queue,
// kept while the program runs; at most two requests transfer at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Microsoft.Phone.BackgroundTransfer
{
    public static class BackgroundTransferService
    {
        private static readonly List<BackgroundTransferRequest> requests = new List<BackgroundTransferRequest>();
        private static readonly SemaphoreSlim slots = new SemaphoreSlim(2);

        public static IEnumerable<BackgroundTransferRequest> Requests
        {
            get { lock (requests) return requests.ToList(); }
        }

        /// <summary>
        /// Queues the request; as the phone's transfer service picks it up only after the caller's work on the UI
        /// thread is done, it then waits for a free slot and downloads.
        /// </summary>
        public static void Add(BackgroundTransferRequest request)
        {
            lock (requests)
                requests.Add(request);
            request.TransferStatus = TransferStatus.Waiting;
            Deployment.Current.Dispatcher.BeginInvoke(() => Task.Run(async () =>
            {
                await slots.WaitAsync();
                try
                {
                    await request.Download();
                }
                finally
                {
                    slots.Release();
                }
            }));
        }

        public static BackgroundTransferRequest Find(string requestId)
        {
            lock (requests)
                return requests.FirstOrDefault(r => r.RequestId == requestId);
        }

        /// <summary>Takes the request off the queue and cancels its transfer; a partial file stays.</summary>
        public static void Remove(BackgroundTransferRequest request)
        {
            lock (requests)
                requests.Remove(request);
            request.Cancel();
        }
    }
}

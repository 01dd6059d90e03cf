// Stand-in for Microsoft.Phone.BackgroundTransfer.BackgroundTransferEventArgs: names the request whose
// status or progress changed.
using System;

namespace Microsoft.Phone.BackgroundTransfer
{
    public sealed class BackgroundTransferEventArgs : EventArgs
    {
        public BackgroundTransferEventArgs(BackgroundTransferRequest request)
        {
            Request = request;
        }

        public BackgroundTransferRequest Request { get; private set; }
    }
}

// Stand-in for Microsoft.Phone.Shell.PhoneApplicationService: the app's lifetime events, raised by the host
// that plays the phone, and the idle detection modes (whether the app runs under the lock screen).
using System;

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public class LaunchingEventArgs : EventArgs
    {
    }

    public class ActivatedEventArgs : EventArgs
    {
        public ActivatedEventArgs(bool isApplicationInstancePreserved)
        {
            IsApplicationInstancePreserved = isApplicationInstancePreserved;
        }

        public bool IsApplicationInstancePreserved { get; private set; }
    }

    public class DeactivatedEventArgs : EventArgs
    {
    }

    public class ClosingEventArgs : EventArgs
    {
    }

    public class PhoneApplicationService
    {
        private static PhoneApplicationService current;

        public PhoneApplicationService()
        {
            current = this;
        }

        public static PhoneApplicationService Current
        {
            get { return current ?? (current = new PhoneApplicationService()); }
        }

        /// <summary>
        /// Both modes are only stored here. On the phone, disabling the application mode keeps the
        /// app running under the lock screen, and disabling the user mode stops the screen from
        /// locking when idle.
        /// </summary>
        public IdleDetectionMode ApplicationIdleDetectionMode { get; set; }

        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;

        public event EventHandler<ActivatedEventArgs> Activated;

        public event EventHandler<DeactivatedEventArgs> Deactivated;

        public event EventHandler<ClosingEventArgs> Closing;

        public void RaiseLaunching()
        {
            var handler = Launching;
            if (handler != null)
                handler(this, new LaunchingEventArgs());
        }

        public void RaiseActivated(bool isApplicationInstancePreserved)
        {
            var handler = Activated;
            if (handler != null)
                handler(this, new ActivatedEventArgs(isApplicationInstancePreserved));
        }

        public void RaiseDeactivated()
        {
            var handler = Deactivated;
            if (handler != null)
                handler(this, new DeactivatedEventArgs());
        }

        public void RaiseClosing()
        {
            var handler = Closing;
            if (handler != null)
                handler(this, new ClosingEventArgs());
        }
    }
}

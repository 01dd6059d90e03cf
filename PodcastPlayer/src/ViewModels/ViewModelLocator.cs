/*
 * Exposes the app's services and view models as properties for XAML data binding, and gives every
 * page a base class that forwards navigation events to its view model. Each page sets its
 * DataContext to one of these properties through the Locator static resource. When the page is
 * navigated to or from, or dropped from the back stack, the base page casts that DataContext to
 * MyViewModelBase and calls the matching hook. Arrival also passes the page's query string. The
 * locator owns a single ContainerLocator and disposes it once.
 */
using Microsoft.Phone.Controls;
using PodcastPlayer.DataAccess;
using PodcastPlayer.Service;
using PodcastPlayer.ViewModels;
using System;
using System.Windows;

namespace PodcastPlayer.ViewModels
{
    /// <summary>
    /// Pages bind to these properties by name, as in DataContext="{Binding FeedsViewModel,
    /// Source={StaticResource Locator}}". Renaming a property therefore breaks that page's binding
    /// without any build error.
    /// </summary>
    public class ViewModelLocator : IDisposable
    {
        /// <summary>
        /// Owns the container. Every property below resolves through it, and Dispose releases it.
        /// </summary>
        private readonly ContainerLocator containerLocator;
        private bool disposed;

        public ViewModelLocator()
        {
            containerLocator = new ContainerLocator();
        }

        public IScheduledTasksService ScheduledTasksService
        {
            // Each property resolves again on every read instead of caching a result. Whether the
            // same instance comes back depends on how the type was registered in the container.
            get { return containerLocator.Container.Resolve<IScheduledTasksService>(); }
        }

        public ISettingsService SettingsService
        {
            get { return containerLocator.Container.Resolve<ISettingsService>(); }
        }

        public ITileService TileService
        {
            get { return containerLocator.Container.Resolve<ITileService>(); }
        }

        public IAudioPlayerService AudioPlayerService
        {
            get { return containerLocator.Container.Resolve<IAudioPlayerService>(); }
        }

        public FeedSettingsViewModel FeedSettingsViewModel
        {
            get { return containerLocator.Container.Resolve<FeedSettingsViewModel>(); }
        }

        public SearchFeedsViewModel SearchFeedsViewModel
        {
            get { return containerLocator.Container.Resolve<SearchFeedsViewModel>(); }
        }

        public TopFeedsViewModel TopFeedsViewModel
        {
            get { return containerLocator.Container.Resolve<TopFeedsViewModel>(); }
        }

        public FeedsViewModel FeedsViewModel
        {
            get { return containerLocator.Container.Resolve<FeedsViewModel>(); }
        }

        public FeedViewModel FeedViewModel
        {
            get { return containerLocator.Container.Resolve<FeedViewModel>(); }
        }

        public FeedsReorderViewModel FeedsReorderViewModel
        {
            get { return containerLocator.Container.Resolve<FeedsReorderViewModel>(); }
        }

        public EpisodeViewModel EpisodeViewModel
        {
            get { return containerLocator.Container.Resolve<EpisodeViewModel>(); }
        }

        public DownloadsViewModel DownloadsViewModel
        {
            get { return containerLocator.Container.Resolve<DownloadsViewModel>(); }
        }

        public SettingsViewModel SettingsViewModel
        {
            get { return containerLocator.Container.Resolve<SettingsViewModel>(); }
        }

        public GPodderImportExportViewModel GPodderImportExportViewModel
        {
            get { return containerLocator.Container.Resolve<GPodderImportExportViewModel>(); }
        }

        public SkydriveImportExportViewModel SkydriveImportExportViewModel
        {
            get { return containerLocator.Container.Resolve<SkydriveImportExportViewModel>(); }
        }

        public PlayerViewModel PlayerViewModel
        {
            get { return containerLocator.Container.Resolve<PlayerViewModel>(); }
        }

        public AboutViewModel AboutViewModel
        {
            get { return containerLocator.Container.Resolve<AboutViewModel>(); }
        }

        public NewEpisodesViewModel NewEpisodesViewModel
        {
            get { return containerLocator.Container.Resolve<NewEpisodesViewModel>(); }
        }

        public PodcastRepository PodcastRepository
        {
            get { return containerLocator.Container.Resolve<PodcastRepository>(); }
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. The container is released only on
        /// this explicit path, never from a finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                containerLocator.Dispose();
            }
            disposed = true;
        }
    }
}

namespace PodcastPlayer.Views
{
    /// <summary>
    /// Each override calls the base first and then forwards to the DataContext, but only when it
    /// derives from MyViewModelBase. Any other DataContext, or none, is skipped silently.
    /// </summary>
    public class BasePhoneApplicationPage : PhoneApplicationPage
    {
        public BasePhoneApplicationPage()
        {

        }

        ~BasePhoneApplicationPage()
        {

        }
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            var vm = DataContext as MyViewModelBase;
            if (vm != null)
            {
                // The page's query string goes to the view model, so it receives its navigation
                // parameters on every visit to the page.
                vm.OnNavigatedTo(NavigationContext.QueryString);
            }
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            var vm = DataContext as MyViewModelBase;
            if (vm != null)
            {
                vm.OnNavigatedFrom();
            }
        }

        protected override void OnRemovedFromJournal(System.Windows.Navigation.JournalEntryRemovedEventArgs e)
        {
            base.OnRemovedFromJournal(e);
            var vm = DataContext as MyViewModelBase;
            if (vm != null)
            {
                // Called once the page has left the back stack and can no longer be navigated back
                // to.
                vm.OnRemovedFromJournal();
            }
        }
    }
}

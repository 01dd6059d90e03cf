/*
 * Builds one Funq container when constructed and fills it with factory registrations for the app's
 * platform services, data access, download and playback services, and view models. Callers get any
 * of these by resolving its type from Container. Each factory is a lambda that resolves its own
 * constructor arguments from the container it is given, so one Resolve call builds the whole
 * object graph on demand. Disposing the locator disposes the container, and only the first Dispose
 * call has any effect.
 */
using Funq;
using PodcastPlayer.DataAccess;
using PodcastPlayer.Service;
using PodcastPlayer.ViewModels;
using System;

namespace PodcastPlayer.Service
{
    public class ContainerLocator : IDisposable
    {
        /// <summary>
        /// Set once in the constructor; the private setter stops callers from swapping in a
        /// different container.
        /// </summary>
        public Container Container { get; private set; }

        public ContainerLocator()
        {
            Container = new Container();
            // Registration must be complete before anything resolves, because Resolve only finds
            // types that have already been registered.
            this.ConfigureContainer();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Makes Dispose(bool) return at once on a second call, so the container is never disposed
        /// twice.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// When disposing is false, only the flag is set and the managed container is left alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(disposed)
            {
                return;
            }

            if(disposing)
            {
                Container.Dispose();
            }

            this.disposed = true;
        }

        private void ConfigureContainer()
        {
            //Register service classes            
            Container.Register<INavigationService>((c) => { return new PhoneFrameNavigationService(((App)(System.Windows.Application.Current)).RootFrame); });
            Container.Register<IMessageService>((c) => { return new MessageService(); });
            Container.Register<IPhoneInfoService>((c) => { return new PhoneInfoService(); });
            Container.Register<ISettingsService>((c) => { return new SettingsService(); });
            // Dependencies are resolved inside the lambda. For example, resolving
            // IScheduledTasksService first resolves IPhoneInfoService and ISettingsService and
            // hands both to the new ScheduledTasksService.
            Container.Register<IScheduledTasksService>((c) => { return new ScheduledTasksService(c.Resolve<IPhoneInfoService>(), c.Resolve<ISettingsService>()); });            
            Container.Register<GPodderService>((c) => { return new GPodderService(); });
            //Register data access classes
            Container.Register<PodcastPlayerDataContextFactory>((c) => { return new PodcastPlayerDataContextFactory(); });
            // The repository gets the context factory from the container rather than creating one
            // itself.
            Container.Register<PodcastRepository>((c) => { return new PodcastRepository(c.Resolve<PodcastPlayerDataContextFactory>()); });
            //Register backgroud download service classes
            Container.Register<IFeedService>((c) => { return new FeedService(c.Resolve<PodcastRepository>(), c.Resolve<IPhoneInfoService>()); });
            Container.Register<IFeedUpdateService>((c) => { return new FeedUpdateService(c.Resolve<IFeedService>(), c.Resolve<IMessageService>()); });
            // IAudioPlayerService is registered in the next block. This still works because the
            // lambda only runs at resolve time, after ConfigureContainer has registered
            // everything, so the order of registrations in this method does not matter.
            Container.Register<IEpisodeDownloadService>((c) => { return new EpisodeDownloadService(c.Resolve<PodcastRepository>(), c.Resolve<IAudioPlayerService>()); });
            //Register foreground application services
            Container.Register<IAudioPlayerService>((c) => { return new AudioPlayerService(c.Resolve<PodcastRepository>(), c.Resolve<ISettingsService>()); });
            Container.Register<ISkydriveService>((c) => { return new SkydriveService(); });
            Container.Register<ITileService>((c) => { return new TileService(c.Resolve<IFeedService>()); });
            //Register view models
            Container.Register<FeedSettingsViewModel>((c) => { return new FeedSettingsViewModel(c.Resolve<IMessageService>(), c.Resolve<IPhoneInfoService>(), c.Resolve<IFeedService>(), c.Resolve<ISettingsService>()); });            
            Container.Register<SearchFeedsViewModel>((c) => { return new SearchFeedsViewModel(c.Resolve<GPodderService>(), c.Resolve<IMessageService>(), c.Resolve<IFeedService>(), c.Resolve<INavigationService>()); });
            Container.Register<TopFeedsViewModel>((c) => { return new TopFeedsViewModel(c.Resolve<GPodderService>(), c.Resolve<IMessageService>(), c.Resolve<IFeedService>(), c.Resolve<INavigationService>()); });
            Container.Register<FeedsViewModel>((c) => { return new FeedsViewModel(c.Resolve<IMessageService>(), c.Resolve<IFeedService>(), c.Resolve<INavigationService>(), c.Resolve<IPhoneInfoService>(), c.Resolve<IFeedUpdateService>(), c.Resolve<ITileService>(), c.Resolve<ISettingsService>()); });
            Container.Register<FeedsReorderViewModel>((c) => { return new FeedsReorderViewModel(c.Resolve<IMessageService>(), c.Resolve<IFeedService>(), c.Resolve<INavigationService>()); });
            Container.Register<FeedViewModel>((c) => { return new FeedViewModel(c.Resolve<IMessageService>(), c.Resolve<IFeedService>(), c.Resolve<INavigationService>(), c.Resolve<IEpisodeDownloadService>(), c.Resolve<IFeedUpdateService>(), c.Resolve<IAudioPlayerService>(), c.Resolve<ISettingsService>(), c.Resolve<IPhoneInfoService>(), c.Resolve<ITileService>()); });
            Container.Register<DownloadsViewModel>((c) => { return new DownloadsViewModel(c.Resolve<IMessageService>(), c.Resolve<IFeedService>(), c.Resolve<IEpisodeDownloadService>(), c.Resolve<IAudioPlayerService>(), c.Resolve<INavigationService>()); });
            Container.Register<EpisodeViewModel>((c) => { return new EpisodeViewModel(c.Resolve<IMessageService>(), c.Resolve<IFeedService>(), c.Resolve<INavigationService>(), c.Resolve<IEpisodeDownloadService>(), c.Resolve<ISettingsService>(), c.Resolve<IPhoneInfoService>(), c.Resolve<IAudioPlayerService>()); });
            Container.Register<SettingsViewModel>((c) => { return new SettingsViewModel(c.Resolve<IMessageService>(), c.Resolve<INavigationService>(), c.Resolve<ISettingsService>(), c.Resolve<IPhoneInfoService>(), c.Resolve<IAudioPlayerService>()); });
            Container.Register<SkydriveImportExportViewModel>((c) => { return new SkydriveImportExportViewModel(c.Resolve<IMessageService>(), c.Resolve<IFeedService>(), c.Resolve<INavigationService>(), c.Resolve<ISkydriveService>()); });
            Container.Register<GPodderImportExportViewModel>((c) => { return new GPodderImportExportViewModel(c.Resolve<IMessageService>(), c.Resolve<IFeedService>(), c.Resolve<INavigationService>(), c.Resolve<GPodderService>()); });
            Container.Register<PlayerViewModel>((c) => { return new PlayerViewModel(c.Resolve<IMessageService>(), c.Resolve<IFeedService>(), c.Resolve<INavigationService>(), c.Resolve<IAudioPlayerService>()); });
            // AboutViewModel is the only view model built with no dependencies.
            Container.Register<AboutViewModel>((c) => { return new AboutViewModel(); });
            Container.Register<NewEpisodesViewModel>((c) => { return new NewEpisodesViewModel(c.Resolve<IMessageService>(), c.Resolve<IFeedService>(), c.Resolve<INavigationService>(), c.Resolve<IEpisodeDownloadService>(), c.Resolve<IAudioPlayerService>(), c.Resolve<ISettingsService>(), c.Resolve<IPhoneInfoService>()); });
        }
    }
}

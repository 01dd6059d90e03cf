/*
 * Runs feed refreshes from a queue, with at most two in flight, and tracks the view models that
 * asked for them. AddToUpdateQueue marks the view model as refreshing, enqueues it and calls
 * CheckUpdateQueue, which starts at most one refresh per call. Each refresh's completion or error
 * handler calls CheckUpdateQueue again, so the queue drains itself. The queue and the running list
 * are shared state guarded by one lock. MVVM Light messages announce when updating starts, when
 * each feed changes and when everything is idle.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;
using PodcastPlayer.Common;
using PodcastPlayer.Common.Client;
using PodcastPlayer.DataAccess;
using PodcastPlayer.DataAccess.Model;
using PodcastPlayer.Messages;
using PodcastPlayer.ViewModels;
using PodcastPlayer.Localization;

namespace PodcastPlayer.Service
{
    public class FeedUpdateService : IFeedUpdateService
    {
        #region members
        private IFeedService _feedService;
        private IMessageService _messageService;
        /// <summary>
        /// Feeds waiting for a free slot, in request order.
        /// </summary>
        private Queue<FeedDetailsViewModel> _updateQueue;
        /// <summary>
        /// Feeds whose refresh is running; CheckUpdateQueue only adds here while the count is below
        /// MAX_SIMULTANOUS_COUNT.
        /// </summary>
        private List<FeedDetailsViewModel> _updating;
        private object _lock = new object();
        private static readonly int MAX_SIMULTANOUS_COUNT = 2;
        #endregion

        #region ctors

        public FeedUpdateService(IFeedService feedService, IMessageService messageService)
        {
            _feedService = feedService;
            _messageService = messageService;
            _updateQueue = new Queue<FeedDetailsViewModel>();
            _updating = new List<FeedDetailsViewModel>();
        }

        #endregion

        #region IFeedUpdateService members

        /// <summary>
        /// A feed already queued or running is ignored. Otherwise Refreshing is raised before
        /// queuing and is cleared only by the completion or error handler of its refresh.
        /// </summary>
        public void AddToUpdateQueue(FeedDetailsViewModel vm)
        {
            if (IsUpdating(vm.Id))
                return;

            // We'll manually raise property changed events for our Refreshing property
            vm.Refreshing = true;

            // Enque the update
            lock (_lock)
            {
                _updateQueue.Enqueue(vm);
            }

            // Check to see if we should start an update action
            CheckUpdateQueue();
        }

        /// <summary>
        /// Returns true from the moment a feed is queued until its handler removes it from the
        /// running list.
        /// </summary>
        public bool IsUpdating(int feedId)
        {
            // Check if already in the queue
            lock (_lock)
            {
                if (_updateQueue.Where(existing => existing.Id == feedId).Any())
                    return true;

                // Check if already updating
                if (_updating.Where(existing => existing.Id == feedId).Any())
                    return true;
            }

            return false;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Each call starts at most one refresh. Trace with feeds A, B and C added in turn: A
        /// starts and the true message is sent, B takes the second slot, and C stays queued. When A
        /// finishes, its handler removes it and calls back here, which dequeues C.
        /// </summary>
        private void CheckUpdateQueue()
        {
            // The idle message is sent whenever a call finds both collections empty, which after a
            // finished refresh means the last one has ended.
            lock (_lock)
            {
                // Notify any interested parties that we are no longer updating
                if (_updateQueue.Count == 0 && _updating.Count == 0)
                    Messenger.Default.Send<FeedUpdateStateChangedMessage>(new FeedUpdateStateChangedMessage(false));

                // Queue has feeds to update and we are not updating at our max capacity
                if (_updateQueue.Count > 0 && _updating.Count < MAX_SIMULTANOUS_COUNT)
                {
                    // The refresh runs on the default scheduler and its callbacks run on the
                    // dispatcher, so the handlers touch view models on the UI thread. Every
                    // emitted feed broadcasts FeedChangedMessage. Completion and error both free
                    // the slot, restart queue processing and clear Refreshing, and an error also
                    // shows a message box. RefreshFeed reports HTTP failures through completion,
                    // so this error path only sees cases such as an unknown feed id.
                    FeedDetailsViewModel nextUpdate = _updateQueue.Dequeue();

                    // If we are starting an update, and we were off before, send a message that we are starting to update
                    if (_updating.Count == 0)
                        Messenger.Default.Send<FeedUpdateStateChangedMessage>(new FeedUpdateStateChangedMessage(true));

                    // Take book-keeping
                    _updating.Add(nextUpdate);

                    // Request the feed update, on a background thread
                    _feedService.RefreshFeed(nextUpdate.Id).
                                    SubscribeOn(Scheduler.Default).
                                    ObserveOnDispatcher().
                                    Subscribe(feed =>
                                                  {
                                                      // The feed is no longer updating when its listeners re-read it
                                                      lock (_lock)
                                                      {
                                                          _updating.Remove(nextUpdate);
                                                      }

                                                      // Send a message that this feed was updated
                                                      Messenger.Default.Send<FeedChangedMessage>(new FeedChangedMessage(feed.Id));
                                                  },
                                              (ex) =>
                                                  {
                                                      // Remove the feed from the updating list
                                                      lock (_lock)
                                                      {
                                                          _updating.Remove(nextUpdate);
                                                      }

                                                      // Continue processing the update queue
                                                      CheckUpdateQueue();

                                                      // Error, make sure that the feed isnt stuck updating
                                                      nextUpdate.Refreshing = false;

                                                      // Send a message notifying that the feed update failed
                                                      _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                                                  },
                                              () =>
                                                  {
                                                      // Remove the feed from the updating list
                                                      lock (_lock)
                                                      {
                                                          _updating.Remove(nextUpdate);
                                                      }

                                                      // Continue processing the update queue
                                                      CheckUpdateQueue();

                                                      // Completed, make sure that the feed isnt stuck updating
                                                      nextUpdate.Refreshing = false;
                                                  });
                }
            }
        }

        #endregion

    }
}

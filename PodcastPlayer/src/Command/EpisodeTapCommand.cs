/*
 * Opens the episode page for a tapped episode in a list. The command parameter is the list's tap
 * arguments; the tapped item's DataContext is the episode's view model.
 */
using System;
using System.Windows.Input;
using PodcastPlayer.Common;
using PodcastPlayer.Service;
using PodcastPlayer.ViewModels;
using Telerik.Windows.Controls;

namespace PodcastPlayer.Command
{
    public class EpisodeTapCommand : ICommand
    {
        #region fields

        private readonly INavigationService _navigationService;

        #endregion

        #region ctors

        public EpisodeTapCommand(IFeedService feedService, INavigationService navigationService, IMessageService messageService)
        {
            _navigationService = navigationService;
        }

        #endregion

        #region ICommand Members

        /// <summary>
        /// Never raised: a tap can always be handled.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Taps on anything other than an episode are ignored.
        /// </summary>
        public void Execute(object parameter)
        {
            var args = parameter as ListBoxItemTapEventArgs;
            var episode = args != null ? args.Item.DataContext as EpisodeDetailsViewModel : null;
            if (episode != null)
            {
                _navigationService.Navigate(new Uri(ViewUris.EPISODE_PAGE + "?" + ViewUris.EPISODE_PARAM + "=" + episode.Id, UriKind.Relative));
            }
        }

        #endregion
    }
}

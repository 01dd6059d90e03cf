/*
 * Backs the About screen: it exposes the version text and two commands that hand off to phone
 * tasks. One opens the system email composer addressed to the feedback mailbox; the other opens
 * the store's review page for this app. Neither keeps state, so the commands can run any number of
 * times.
 */
using System;
using System.Windows;
using PodcastPlayer.Localization;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using PodcastPlayer.Service;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using PodcastPlayer.Messages;
using Microsoft.Phone.Tasks;

namespace PodcastPlayer.ViewModels
{
    public class AboutViewModel : MyViewModelBase
    {
        private static readonly string FEEDBACK_EMAIL_ADDRESS = "feedback@player-support.example";
       
        public AboutViewModel()
        {
            SendFeedbackCommand = new RelayCommand(SendFeedback);
            RateAndReviewCommand = new RelayCommand(RateAndReview);
        }

        public String VersionString
        {
            get { return App.WPODDER_VERSION; }
        }

        /// <summary>
        /// Only pre-fills subject and recipient; the user writes and sends the message in the
        /// system composer.
        /// </summary>
        private void SendFeedback()
        {
            EmailComposeTask emailComposeTask = new EmailComposeTask();
            emailComposeTask.Subject = Localization.Localization.MSG_ABOUT_FEEDBACK_EMAIL_SUBJECT;
            emailComposeTask.To = FEEDBACK_EMAIL_ADDRESS;
            emailComposeTask.Show();
        }

        /// <summary>
        /// The store review page opens for the running app, so no app id is supplied here.
        /// </summary>
        private void RateAndReview()
        {
            MarketplaceReviewTask marketplaceReviewTask = new MarketplaceReviewTask();
            marketplaceReviewTask.Show();
        }

        public RelayCommand SendFeedbackCommand { get; set; }
        public RelayCommand RateAndReviewCommand { get; set; }
    }
}

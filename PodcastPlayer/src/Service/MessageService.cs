/*
 * Shows modal message boxes through the Silverlight MessageBox; each call blocks until the box is
 * dismissed.
 */
using System.Windows;

namespace PodcastPlayer.Service
{
    public class MessageService : IMessageService
    {

        #region IMessageService Members

        public void ShowErrorMessage(string caption, string message)
        {
            MessageBox.Show(message, caption, MessageBoxButton.OK);
        }

        public bool ShowOkCancelMessage(string caption, string message)
        {
            MessageBoxResult result = MessageBox.Show(message, caption, MessageBoxButton.OKCancel);
            // Only the OK button yields true; Cancel, or closing the box any other way, yields
            // false.
            return MessageBoxResult.OK == result;
        }

        public void ShowInfoMessage(string caption, string message)
        {
            MessageBox.Show(message, caption, MessageBoxButton.OK);
        }

        #endregion
    }
}

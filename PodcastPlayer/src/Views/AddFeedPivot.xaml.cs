/*
 * Search page code-behind. It makes the search box select all its text on focus, and makes Enter
 * run the bound search command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PodcastPlayer.Views
{
    public partial class AddFeedPivot : BasePhoneApplicationPage
    {
        public AddFeedPivot()
        {
            InitializeComponent();
        }

        private void SearchText_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting all existing text lets new typing replace the previous query.
            if (!string.IsNullOrEmpty(SearchText.Text))
            {
                SearchText.SelectionStart = 0;
                SearchText.SelectionLength = SearchText.Text.Length;
            }
        }

        /// <summary>
        /// Pushes the text to SearchText on every key, so Enter searches the current text. Focusing
        /// the button first moves focus out of the box.
        /// </summary>
        private void SearchText_KeyUp(object sender, KeyEventArgs e)
        {
            ((TextBox)sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
            if (e.Key == Key.Enter)
            {
                SearchButton.Focus();
                SearchButton.Command.Execute(null);
            }
        }
    }
}

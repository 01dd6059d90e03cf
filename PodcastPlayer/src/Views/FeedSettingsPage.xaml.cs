/*
 * Per-feed login form code-behind. It pushes the username and password into their bindings on
 * every key and moves focus on Enter.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace PodcastPlayer.Views
{
    public partial class FeedSettingsPage : BasePhoneApplicationPage
    {
        public FeedSettingsPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A TextBox binding normally updates only when focus leaves. Updating here keeps Username
        /// current while typing. Enter moves to the password box.
        /// </summary>
        private void UsernameTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            ((RadTextBox)sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
            if (e.Key == Key.Enter)
            {
                PassworBox.Focus();
            }
        }

        /// <summary>
        /// Enter moves focus to the page itself, taking it off the password box.
        /// </summary>
        private void PassworBox_KeyUp(object sender, KeyEventArgs e)
        {
            ((RadPasswordBox)sender).GetBindingExpression(RadPasswordBox.PasswordProperty).UpdateSource();
            if (e.Key == Key.Enter)
            {
                Focus();
            }
        }
    }
}

/*
 * Code-behind for a user control whose constructor only loads the layout declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace PodcastPlayer.UserControls
{
    public partial class RefreshFailedUserControl : UserControl
    {
        public RefreshFailedUserControl()
        {
            InitializeComponent();
        }
    }
}

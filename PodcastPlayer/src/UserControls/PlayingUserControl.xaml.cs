/*
 * Code-behind for a user control that only builds its XAML layout when constructed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace PodcastPlayer.UserControls
{
    public partial class PlayingUserControl : UserControl
    {
        public PlayingUserControl()
        {
            InitializeComponent();
        }
    }
}

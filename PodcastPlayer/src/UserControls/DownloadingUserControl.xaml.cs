/*
 * Code-behind that only loads this control's XAML layout through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PodcastPlayer.UserControls
{
    public partial class DownloadingUserControl : UserControl
    {
        public DownloadingUserControl()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for a user control that only loads its XAML-defined layout on construction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace PodcastPlayer.UserControls
{
    public partial class NewEpisodeUserControl : UserControl
    {
        public NewEpisodeUserControl()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for the page bound to DownloadsViewModel.
 */
namespace PodcastPlayer.Views
{
    public partial class DownloadsPage : BasePhoneApplicationPage
    {
        public DownloadsPage()
        {
            InitializeComponent();
        }
    }
}

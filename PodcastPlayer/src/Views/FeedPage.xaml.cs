/*
 * Code-behind for the page bound to FeedViewModel.
 */
namespace PodcastPlayer.Views
{
    public partial class FeedPage : BasePhoneApplicationPage
    {
        public FeedPage()
        {
            InitializeComponent();
        }
    }
}

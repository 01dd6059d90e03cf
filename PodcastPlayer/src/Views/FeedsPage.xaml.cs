/*
 * Code-behind for the page bound to FeedsViewModel.
 */
namespace PodcastPlayer.Views
{
    public partial class FeedsPage : BasePhoneApplicationPage
    {
        public FeedsPage()
        {
            InitializeComponent();
        }
    }
}

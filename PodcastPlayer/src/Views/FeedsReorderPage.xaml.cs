/*
 * Code-behind for the page bound to FeedsReorderViewModel.
 */
namespace PodcastPlayer.Views
{
    public partial class FeedsReorderPage : BasePhoneApplicationPage
    {
        public FeedsReorderPage()
        {
            InitializeComponent();
        }
    }
}

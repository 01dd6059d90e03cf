/*
 * Code-behind for the page bound to AboutViewModel.
 */
namespace PodcastPlayer.Views
{
    public partial class AboutPivot : BasePhoneApplicationPage
    {
        public AboutPivot()
        {
            InitializeComponent();
        }
    }
}

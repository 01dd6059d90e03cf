/*
 * Code-behind for the player pivot. It collapses the feed logo, the next-episode grid and the
 * position slider whenever the page turns to landscape, and shows them again in portrait.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace PodcastPlayer.Views
{
	public partial class PlayerPivot : BasePhoneApplicationPage
	{
		public PlayerPivot()
		{
			InitializeComponent();
			// Subscribed once in the constructor. The handler reads the page's Orientation
			// property rather than the event arguments.
			OrientationChanged += PlayerPivot_OrientationChanged;
		}

		void PlayerPivot_OrientationChanged(object sender, OrientationChangedEventArgs e)
		{
			switch (Orientation)
			{
				// None is grouped with the portrait cases, so an undetermined orientation shows
				// the full layout.
				case PageOrientation.None:
				case PageOrientation.Portrait:
				case PageOrientation.PortraitUp:
				case PageOrientation.PortraitDown:
					FeedLogoImage.Visibility = System.Windows.Visibility.Visible;
					NextEpisodeGrid.Visibility = System.Windows.Visibility.Visible;
					PositionSlider.Visibility = System.Windows.Visibility.Visible;
					break;
				// Every landscape variant collapses the same three elements, so they take no
				// layout space until the page returns to portrait.
				case PageOrientation.Landscape:
				case PageOrientation.LandscapeLeft:
				case PageOrientation.LandscapeRight:
					FeedLogoImage.Visibility = System.Windows.Visibility.Collapsed;
					NextEpisodeGrid.Visibility = System.Windows.Visibility.Collapsed;
					PositionSlider.Visibility = System.Windows.Visibility.Collapsed;
					break;
			}
		}
	}
}

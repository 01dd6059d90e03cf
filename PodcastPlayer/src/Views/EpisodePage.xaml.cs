/*
 * Code-behind for the episode page; its constructor only loads the XAML layout and adds no other
 * logic.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace PodcastPlayer.Views
{
	public partial class EpisodePage : BasePhoneApplicationPage
	{
		public EpisodePage()
		{
			InitializeComponent();
		}
	}
}

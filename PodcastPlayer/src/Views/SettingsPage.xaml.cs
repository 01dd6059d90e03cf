/*
 * Code-behind for the settings page; the constructor only loads the XAML, and no other logic lives
 * here.
 */
using System.Windows;
using System.Windows.Controls;
using Coding4Fun.Phone.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PodcastPlayer.UserControls;

namespace PodcastPlayer.Views
{
	public partial class SettingsPage : BasePhoneApplicationPage
	{
		public SettingsPage()
		{
			InitializeComponent();
		}
	}
}

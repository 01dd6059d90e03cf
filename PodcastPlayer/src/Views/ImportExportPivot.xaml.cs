/*
 * Code-behind for the import and export pivot. It pushes typed gPodder credentials into their
 * bindings on every key press and moves focus forward on Enter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Telerik.Windows.Controls;

namespace PodcastPlayer.Views
{
	public partial class ImportExportPivot : BasePhoneApplicationPage
	{
		public ImportExportPivot()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Forcing UpdateSource on each key pushes the text to the bound source at once, rather
		/// than waiting for the binding's own trigger. Enter then moves focus to the password box.
		/// </summary>
		private void GPodderUsernameTextBox_KeyUp(object sender, KeyEventArgs e)
		{
			((RadTextBox)sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
			if (e.Key == Key.Enter)
			{
				GPodderPasswordTextbox.Focus();
			}
		}

		/// <summary>
		/// Same pattern for the password binding. Enter moves focus on to the device picker, so the
		/// form is filled in the order username, password, device.
		/// </summary>
		private void GPodderPasswordTextbox_KeyUp(object sender, KeyEventArgs e)
		{
			((RadPasswordBox)sender).GetBindingExpression(RadPasswordBox.PasswordProperty).UpdateSource();
			if (e.Key == Key.Enter)
			{
				GPodderDeviceListPicker.Focus();
			}
		}
	}
}

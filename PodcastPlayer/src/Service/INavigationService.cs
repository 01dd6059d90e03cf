/*
 * Contract for navigating to a page by URI and for going back.
 */
using System;

namespace PodcastPlayer.Service
{
	public interface INavigationService
	{
		void Navigate(Uri uri);
		void GoBack();
	}
}

/*
 * Contract for backing up subscriptions to cloud storage. SetClient supplies the
 * LiveConnectClient; the other calls check for or create the WPodder folder, list its files, and
 * read or upload OPML feeds.
 */
using System;
using System.Reactive.Linq;
using Microsoft.Live;
using PodcastPlayer.Common.OPML;

namespace PodcastPlayer.Service
{
	public interface ISkydriveService
	{
		/// <summary>
		/// The other methods take no client parameter of their own, so they depend on the client
		/// set here.
		/// </summary>
		void SetClient(LiveConnectClient client);

		IObservable<SkydriveFile> CheckWPodderFolderExists();

		IObservable<SkydriveFile> CreateWPodderFolder();

		IObservable<SkydriveFile> GetFilesInWPodderFolder();

		IObservable<OpmlFeed> GetOpmlFeed(string fileId);

		IObservable<SkydriveFile> UploadOpmlFeed(OpmlFeed opmlFeed);
	}
}

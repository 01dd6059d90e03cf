/*
 * Talks to the gPodder web service: the directory's top list and search, and an account's devices
 * with their subscriptions as OPML. Every call returns the observable of Common's HttpClient, so
 * the request starts when the call is made. The service's address is read from the application
 * settings (key GPodderBaseUrl) on each call, else the public service is used.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Reactive;
using PodcastPlayer.Common.Client;
using PodcastPlayer.Common.OPML;

namespace PodcastPlayer.Service
{
    public class GPodderService
    {
        #region fields

        private static readonly string BASE_URL_SETTING = "GPodderBaseUrl";
        private static readonly string DEFAULT_BASE_URL = "https://gpodder.net";

        #endregion

        #region public methods

        public IObservable<List<GPodderFeed>> TopFeeds(int count)
        {
            return HttpClient.GetJson<List<GPodderFeed>>(new Uri(BaseUrl + "/toplist/" + count + ".json"));
        }

        public IObservable<List<GPodderFeed>> SearchFeeds(string text)
        {
            return HttpClient.GetJson<List<GPodderFeed>>(new Uri(BaseUrl + "/search.json?q=" + Uri.EscapeDataString(text)));
        }

        public IObservable<List<GPodderDevice>> GetDevicesForAccount(string user, string password)
        {
            return HttpClient.GetJson<List<GPodderDevice>>(new Uri(BaseUrl + "/api/2/devices/" + user + ".json"), user, password);
        }

        public IObservable<OpmlFeed> GetDeviceFeeds(string user, string password, string deviceId)
        {
            return HttpClient.GetOpml(new Uri(BaseUrl + "/subscriptions/" + user + "/" + deviceId + ".opml"), user, password);
        }

        /// <summary>
        /// Replaces the device's subscriptions with the feeds of the given OPML.
        /// </summary>
        public IObservable<Unit> UploadDeviceFeeds(string user, string password, string deviceId, OpmlFeed opmlFeed)
        {
            return HttpClient.PutOpml(new Uri(BaseUrl + "/subscriptions/" + user + "/" + deviceId + ".opml"), opmlFeed, user, password);
        }

        #endregion

        #region private members

        private static string BaseUrl
        {
            get
            {
                string baseUrl;
                return IsolatedStorageSettings.ApplicationSettings.TryGetValue(BASE_URL_SETTING, out baseUrl) ? baseUrl : DEFAULT_BASE_URL;
            }
        }

        #endregion
    }
}

/*
 * Base for the app's view models, adding navigation hooks that do nothing by default, so a page
 * can forward its navigation events and subclasses override only the ones they need.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using PodcastPlayer.Localization;
using System.Text;

namespace PodcastPlayer.ViewModels
{
    public abstract class MyViewModelBase : ViewModelBase
    {
        public virtual void OnNavigatedTo(IDictionary<string, string> navigationArgs) {
        
        }

        public virtual void OnNavigatedFrom() {
            
        }

        public virtual void OnRemovedFromJournal() {

        }

        /// <summary>
        /// Joins each pair as "key=value" plus a trailing space, so keys a and b give "a=1 b=2 ";
        /// null input gives null.
        /// </summary>
        private static string NavArgsToString(IDictionary<string, string> navigationArgs) {
            if (navigationArgs == null)
                return null;
            StringBuilder sb = new StringBuilder();
            foreach (String key in navigationArgs.Keys)
                sb.Append(key + "=" + navigationArgs[key] + " ");
            return sb.ToString();
        }
    }
}

/*
 * Holds a playback queue as one current episode plus an ordered list of upcoming episodes, stored
 * as JSON with short keys. Episodes are matched only by EpisodeId, so the queue holds each id at
 * most once as long as changes go through these methods. Adding appends to the end, advancing
 * moves the head into current, and jumping to an episode pushes the old current back to the head.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace PodcastPlayer.Common.Audio
{
    [JsonObject]
    public class AudioTag
    {
        public AudioTag(UVCMode uvcMode)
        {
            NextEpisodes = new List<AudioTagEpisode>();
            UVCMode = uvcMode;
        }

        [JsonProperty("current")]
        public AudioTagEpisode CurrentEpisode { get;set;}

        [JsonProperty("next")]
        public List<AudioTagEpisode> NextEpisodes { get; set; }

        [JsonProperty("uvc_mode")]
        public UVCMode UVCMode { get;set;}

        [JsonProperty("skip_next")]
        public bool SkipNext { get; set; }

        /// <summary>
        /// Returns false only when the episode is already current. Otherwise any existing copy is
        /// removed first, so re-adding moves it to the end: next [A,B] plus A gives [B,A].
        /// </summary>
        public bool AddToNext(AudioTagEpisode tagEpisode)
        {
            bool inserted = true;

            // An empty queue with nothing current makes the new episode current directly instead
            // of queueing it.
            if (NextEpisodes.Count == 0 && CurrentEpisode == null)
            {
                //Start immer, ist ja alles neu
                CurrentEpisode = tagEpisode;
            }
            else
            {
                if (CurrentEpisode != null && CurrentEpisode.EpisodeId == tagEpisode.EpisodeId)
                {
                    inserted = false;
                }
                else
                {
                    //Vorhandenes löschen, neues immer am Ende
                    RemoveFromNext(tagEpisode.EpisodeId);
                    NextEpisodes.Add(tagEpisode);
                }
            }

            return inserted;
        }

        public bool RemoveFromNext(int episodeId)
        {
            // When no match exists, Remove is given null and returns false.
            var tagToRemove = NextEpisodes.Where(next => next.EpisodeId == episodeId).FirstOrDefault();
            return NextEpisodes.Remove(tagToRemove);
        }

        /// <summary>
        /// Does nothing on an empty queue, and current stays unchanged.
        /// </summary>
        public void MoveToNext()
        {
            if (NextEpisodes.Count > 0)
            {
                var newCurrent = NextEpisodes[0];
                NextEpisodes.Remove(newCurrent);
                CurrentEpisode = newCurrent;
            }
        }

        public void SetNewCurrentMoveCurrentToPlaylist(AudioTagEpisode newCurrent)
        {
            // Example: current C, next [A,B], new B gives current B and next [C,A].
            if (CurrentEpisode != null && CurrentEpisode.EpisodeId != newCurrent.EpisodeId)
            {
                NextEpisodes.Insert(0, CurrentEpisode);    
            }
            
            RemoveFromNext(newCurrent.EpisodeId);
            CurrentEpisode = newCurrent;
        }

        public bool MoveInNext(int episodeId,int newIndex)
        {
            // Clamps into 0..Count-1: with three queued, 10 becomes 2 and -5 becomes 0. An empty
            // list yields -1, but then no episode is found and false is returned.
            var realNewIndex = Math.Max(0, newIndex);
            realNewIndex = Math.Min(realNewIndex, NextEpisodes.Count-1);

            var nextEpisode = NextEpisodes.Where(next => next.EpisodeId == episodeId).FirstOrDefault();
            
            if(nextEpisode != null && NextEpisodes.IndexOf(nextEpisode) != realNewIndex)
            {
                NextEpisodes.Remove(nextEpisode);
                NextEpisodes.Insert(realNewIndex,nextEpisode);
                return true;
            }
            return false;
        }

    }
}

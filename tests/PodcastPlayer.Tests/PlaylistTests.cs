/*
 * Checks the playlist on the player page: the first episode added becomes the current one and the
 * rest form the queue, whose order the move, remove and play-now commands change. Each tap goes
 * through a list-item command, and the test then waits for the queue of episode ids to match. The
 * short 6 s and 12 s catalog episodes let a track end within the waits.
 */
using System.Linq;
using PodcastPlayer.DataAccess.Model;
using Xunit;

namespace PodcastPlayer.Tests
{
    public class PlaylistTests : PlayerTest
    {
        [Fact]
        public void Playlist_AddMoveRemovePlayNowSkipAndTrackEndPlaysTheNext()
        {
            var feed = OpenFeed("garden-hour");
            int[] ids = feed.Episodes.Select(e => e.Id).ToArray();
            // Adding [2], [0], [3] and [4] makes [2] the current episode, paused, with [0], [3]
            // and [4] queued in that order.
            foreach (int i in new[] { 2, 0, 3, 4 })
                AddToPlaylist(feed, i);
            var player = OpenPlayer();
            Eventually(() => player.PlayingEpisode != null && player.PlayingEpisode.Id == ids[2] && Queue(player).SequenceEqual(new[] { ids[0], ids[3], ids[4] }));
            Assert.False(player.Playing);

            // Up swaps [4] with [3], giving [0] [4] [3]; down then swaps [0] with [4], giving [4]
            // [0] [3]; top lifts [3] to the front, giving [3] [4] [0]; removing the middle entry
            // leaves [3] [0].
            Tap(player.MoveUpNextListBoxItemCommand, player.NextEpisodes[2]);
            Eventually(() => Queue(player).SequenceEqual(new[] { ids[0], ids[4], ids[3] }));
            Tap(player.MoveDownNextListBoxItemCommand, player.NextEpisodes[0]);
            Eventually(() => Queue(player).SequenceEqual(new[] { ids[4], ids[0], ids[3] }));
            Tap(player.MoveTopNextListBoxItemCommand, player.NextEpisodes[2]);
            Eventually(() => Queue(player).SequenceEqual(new[] { ids[3], ids[4], ids[0] }));
            Tap(player.RemoveNextListBoxItemCommand, player.NextEpisodes[1]);
            Eventually(() => Queue(player).SequenceEqual(new[] { ids[3], ids[0] }));

            // The queued 6 s episode plays now and the one it replaces goes to the front of the queue;
            // at its end that one plays and the ended one is finished.
            Tap(player.PlayNowNextListBoxItemCommand, player.NextEpisodes[0]);
            // [3] is 6 s long, so the wait covers its end, after which [2] plays again from the
            // front of the queue.
            Playing(ids[2]);
            Eventually(() => player.PlayingEpisode.Id == ids[2] && Queue(player).SequenceEqual(new[] { ids[0] }));
            Assert.Equal(PodcastEpisode.PodcastEpisodePlayerState.FINISHED, Stored(ids[3]).PlayerState);

            // Next skips [2] for [0]. With the queue now empty the button turns off, and [2] stays
            // unfinished because it was skipped rather than played to the end.
            TapWhenEnabled(player.NextEpisodeCommand);
            Playing(ids[0]);
            Eventually(() => player.PlayingEpisode.Id == ids[0] && Queue(player).Length == 0 && !player.NextEpisodeCommand.CanExecute(null));
            Assert.Equal(PodcastEpisode.PodcastEpisodePlayerState.UNFINISHED, Stored(ids[2]).PlayerState);
        }

        [Fact]
        public void EpisodePage_ReQueriesTrashWhenTheQueuedEpisodeStartsPlaying()
        {
            var feed = OpenFeed("garden-hour");
            // Episode [3] is downloaded and then queued behind [0] (12 s), so it starts playing by
            // itself once [0] ends.
            var page = OpenEpisode(feed, 3);
            UI(() => page.DownloadEpisodeCommand.Execute(null));
            Eventually(() => page.EpisodeDetailsViewModel.Downloaded, 30);
            PlayFromFeed(feed, 0);
            page = OpenEpisode(feed, 3);
            UI(() => page.EpisodeToPlaylistCommand.Execute(null));
            Eventually(() => page.EpisodeDetailsViewModel.InPlaylist && page.TrashEpisodeCommand.CanExecute(null));
            // Flush settles pending work before the handler is attached, so only changes raised
            // afterwards are seen.
            Flush();
            bool trashEnabled = true;
            // trashEnabled starts true, so it becomes false only if the page raises
            // CanExecuteChanged and re-checks the command when [3] starts playing.
            page.TrashEpisodeCommand.CanExecuteChanged += (sender, e) => trashEnabled = page.TrashEpisodeCommand.CanExecute(null);
            Eventually(() => page.EpisodeDetailsViewModel.Playing && !trashEnabled, 30);
        }

        [Fact]
        public void Playlist_MovesPastTheEndsAreRefusedAndMovesOntoTheEndsWork()
        {
            var feed = OpenFeed("garden-hour");
            int[] ids = feed.Episodes.Select(e => e.Id).ToArray();
            foreach (int i in new[] { 0, 1, 2, 3 })
                AddToPlaylist(feed, i);
            var player = OpenPlayer();
            // [0] is current and [1] [2] [3] are queued.
            Eventually(() => Queue(player).SequenceEqual(new[] { ids[1], ids[2], ids[3] }));

            // Up on the first entry, top on the first entry and down on the last entry leave the
            // queue unchanged; waiting on Loading lets each one finish before the queue is
            // checked.
            Tap(player.MoveUpNextListBoxItemCommand, player.NextEpisodes[0]);
            Eventually(() => !player.Loading);
            Tap(player.MoveTopNextListBoxItemCommand, player.NextEpisodes[0]);
            Eventually(() => !player.Loading);
            Tap(player.MoveDownNextListBoxItemCommand, player.NextEpisodes[2]);
            Eventually(() => !player.Loading);
            Assert.True(Queue(player).SequenceEqual(new[] { ids[1], ids[2], ids[3] }));

            // Down from the middle moves to the end, giving [1] [3] [2]; up from the middle moves
            // to the front, giving [3] [1] [2]. Meanwhile [0] stays current.
            Tap(player.MoveDownNextListBoxItemCommand, player.NextEpisodes[1]);
            Eventually(() => Queue(player).SequenceEqual(new[] { ids[1], ids[3], ids[2] }));
            Tap(player.MoveUpNextListBoxItemCommand, player.NextEpisodes[1]);
            Eventually(() => Queue(player).SequenceEqual(new[] { ids[3], ids[1], ids[2] }));
            Assert.Equal(ids[0], player.PlayingEpisode.Id);
        }
    }
}

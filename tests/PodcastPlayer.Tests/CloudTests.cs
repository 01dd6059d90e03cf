/*
 * Walks cloud backup end to end. It signs in twice: cancelling the folder-creation question leaves
 * no folder and export disabled, while OK creates an empty folder. It then exports, lists the
 * folder and expects one OPML file named from the current date. It deletes the only feed,
 * confirming with OK, and signs in again to import that file. The test passes once the feed
 * returns with the same address and title, refreshing is done, and the app is back on the feeds
 * page. Each Answer call queues the replies the next message boxes read, so every one must come
 * just before the step that asks.
 */
using System;
using System.Linq;
using Microsoft.Live.Controls;
using PodcastPlayer.Common;
using Telerik.Windows.Controls;
using Xunit;

namespace PodcastPlayer.Tests
{
    public class CloudTests : AppTest
    {
        [Fact]
        public void CloudBackup_CreatesTheFolderOnOkExportsTodaysOpmlAndImportsItsFeeds()
        {
            var feed = Subscribe("river-town-stories");
            UI(() => Locator.FeedsViewModel.ImportExportCommand.Execute(null));
            Flush();
            var cloud = Locator.SkydriveImportExportViewModel;

            Answer("cancel");
            SignIn();
            // With the question cancelled the folder is not created, and export stays off until it
            // exists.
            Assert.False(cloud.SkydriveFolderExists);
            Assert.False(cloud.ExportSkydriveCommand.CanExecute(null));
            Answer("ok");
            SignIn();
            Assert.Empty(cloud.SkydriveFiles);

            UI(() => cloud.ExportSkydriveCommand.Execute(null));
            Eventually(() => !cloud.ExportingSkydrive);
            UI(() => cloud.GetSkydriveFilesCommand.Execute(null));
            Eventually(() => !cloud.LoadingFilesSkydrive);
            // The name has the form wpodder_ plus the date as yyyyMMdd plus .opml.
            Assert.Equal(string.Format("wpodder_{0:yyyyMMdd}.opml", DateTime.Now), cloud.SkydriveFiles.Single().Name);

            UI(() => App.RootFrame.GoBack());
            Answer("ok");
            // Deleting a feed asks for confirmation, and the OK queued above answers it.
            UI(() => Locator.FeedsViewModel.DeleteFeedListBoxItemCommand.Execute(new RadDataBoundListBoxItem(Locator.FeedsViewModel.Feeds.Single())));
            Eventually(() => Locator.FeedsViewModel.Feeds.Count == 0);
            UI(() => Locator.FeedsViewModel.ImportExportCommand.Execute(null));
            Flush();
            Answer("cancel");
            SignIn();
            UI(() =>
            {
                cloud.SelectedFile = cloud.SkydriveFiles.Single();
                cloud.ImportSkydriveCommand.Execute(null);
            });
            // The title must also match, so the imported feed has been refreshed from the server
            // and is not just a bare address.
            Eventually(() => Locator.FeedsViewModel.Feeds.Any(f => f.Uri == feed.Uri && f.Title == feed.Title && !f.Refreshing));
            Assert.Equal(ViewUris.FEEDS_PAGE, CurrentPageUri);
        }

        /// <summary>Signs in as the sign-in button does, and waits until the folder check and listing are over.</summary>
        private void SignIn()
        {
            var cloud = Locator.SkydriveImportExportViewModel;
            UI(() => cloud.SkydriveSignInCommand.Execute(SignInButton.SignIn()));
            // Sign-in may start a folder check, a folder creation and a listing; waiting for all
            // three flags keeps later assertions from seeing a half-finished state.
            Eventually(() => !cloud.CheckingSkydriveFolder && !cloud.CreatingSkydriveFolder && !cloud.LoadingFilesSkydrive);
        }
    }
}

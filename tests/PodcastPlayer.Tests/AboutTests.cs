/*
 * Drives the about page from the feeds page's about command and checks what it shows and what its
 * two commands hand to the phone. Printed captures everything written to the console while an
 * action runs on the UI thread, which is how the phone's tasks and message boxes report themselves
 * here. It restores the previous console writer even when the action throws.
 */
using System;
using System.IO;
using PodcastPlayer.Common;
using Xunit;

namespace PodcastPlayer.Tests
{
    public class AboutTests : AppTest
    {
        [Fact]
        public void About_ShowsTheVersionAndOpensFeedbackMailAndTheStoreReview()
        {
            UI(() => Locator.FeedsViewModel.AboutCommand.Execute(null));
            Flush();
            // CurrentPageUri drops any query string, so only the page address is compared.
            Assert.Equal(ViewUris.ABOUT_PAGE, CurrentPageUri);
            var about = Locator.AboutViewModel;
            Assert.Equal(App.WPODDER_VERSION, about.VersionString);
            // The phone's e-mail and store tasks only print a line, so the test checks the printed
            // text.
            Assert.Contains("[phone] e-mail to feedback@player-support.example: Podcast Player feedback", Printed(() => about.SendFeedbackCommand.Execute(null)));
            Assert.Contains("[phone] store: review this app", Printed(() => about.RateAndReviewCommand.Execute(null)));
        }

        /// <summary>What the action, run on the UI thread, prints: the phone's tasks and message boxes.</summary>
        internal static string Printed(Action action)
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Redirection is process-wide, so every console write made during the action lands in
            // this writer.
            Console.SetOut(output);
            try
            {
                UI(action);
            }
            finally
            {
                // Restoring in finally keeps a failing action from leaving later tests writing
                // into this discarded writer.
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}

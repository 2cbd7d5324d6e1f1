/*
 * Checks UpdateFeed.ShouldPrompt against a release of 0.5.0 at a fixed clock. A prompt comes only
 * when the running version is older than the release. A reminder from Reminder holds automatic
 * checks, those with a false second argument, for less than a day.
 */
using System;
using Xunit;

namespace Lanravik.Tests {
    public class UpdateFeedTests {
        static readonly DateTime Now = new DateTime(2026, 12, 24, 12, 0, 0, DateTimeKind.Utc);
        static readonly UpdateFeed Feed = new UpdateFeed { Release = new Version(0, 5, 0) };

        [Fact]
        public void PromptsOnlyForNewerRelease() {
            Assert.False(Feed.ShouldPrompt(new Version(0, 5, 0), true, null, Now));
            // A running version of 0.6.0, newer than the release, gets no prompt.
            Assert.False(Feed.ShouldPrompt(new Version(0, 6, 0), true, null, Now));
            Assert.True(Feed.ShouldPrompt(new Version(0, 4, 93), false, null, Now));
        }

        [Fact]
        public void ReminderHoldsAutomaticChecksForADay() {
            // A reminder given 23 h earlier blocks the automatic check but not one with a true
            // flag, while one from 25 h earlier no longer holds.
            var given = Feed.Reminder(Now.AddHours(-23));
            Assert.False(Feed.ShouldPrompt(new Version(0, 4, 93), false, given, Now));
            Assert.True(Feed.ShouldPrompt(new Version(0, 4, 93), true, given, Now));
            Assert.True(Feed.ShouldPrompt(new Version(0, 4, 93), false, Feed.Reminder(Now.AddHours(-25)), Now));
            // A current reminder for version 0.4.99 does not hold, because it does not name the
            // 0.5.0 release.
            Assert.True(Feed.ShouldPrompt(new Version(0, 4, 93), false, "0.4.99 " + Now.ToString("yyyy-MM-ddTHH:mm:ssZ"), Now));
        }
    }
}

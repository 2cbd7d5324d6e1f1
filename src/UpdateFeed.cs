/*
 * The release feed behind the update check. Fetch reads a small JSON document, {"version": "x.y.z",
 * "notes": "…"}, from the address in LANRAVIK_UPDATE_FEED (the publisher's feed by default).
 * ShouldPrompt asks for the dialog when the release is newer than the running version and either
 * the check is manual or no reminder for that release was given in the last 24 hours; Reminder
 * gives the text that records such a reminder.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Lanravik {
    internal sealed class UpdateFeed {
        const string DefaultFeed = "https://downloads.example/lanravik/latest.json";
        public static string Current => typeof(UpdateFeed).Assembly.GetName().Version.ToString(3);
        public Version Release;
        public string Notes = "";

        public static async Task<UpdateFeed> Fetch(CancellationToken ct, string url) {
            var feed = Core.Obj(await Core.Send("GET", url ?? Environment.GetEnvironmentVariable("LANRAVIK_UPDATE_FEED") ?? DefaultFeed, "", null, ct));
            var v = new Version(Core.S(feed, "version"));
            return new UpdateFeed { Release = new Version(v.Major, v.Minor, Math.Max(0, v.Build)), Notes = Core.S(feed, "notes").Trim() };
        }

        /// <summary>The reminder is the release and the UTC time it was given, as "0.5.0 2026-12-23T20:00:00Z".</summary>
        public string Reminder(DateTime now) => Release.ToString(3) + " " + now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        public bool ShouldPrompt(Version current, bool manual, string lastReminder, DateTime now) {
            if (Release <= current) return false;
            if (manual) return true;
            var parts = (lastReminder ?? "").Split(' ');
            return !(parts.Length == 2 && parts[0] == Release.ToString(3)
                && DateTime.TryParse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var given)
                && now.ToUniversalTime() - given < TimeSpan.FromHours(24));
        }
    }
}

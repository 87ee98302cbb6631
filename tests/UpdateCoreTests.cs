/*
 * Checks UpdateCore's pure rules against fixed strings and times: how a manifest is read and
 * rejected, how versions compare, which URLs pass, when a daily check is due, and which events
 * raise a balloon. Nothing here touches the network or the disk.
 */
using System;
using System.IO;
using Xunit;

namespace CpuSpeedMonitor.Tests {
    // The manifest, version, URL and due-time rules of the self-update.
    public sealed class UpdateCoreTests {
        /// <summary>
        /// A 64-character hex digest with some upper-case letters, so the tests can see the parser
        /// lower-case it.
        /// </summary>
        const string Sha = "AB0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcd";

        static string Manifest(string version, string url) {
            return "{\"version\": \"" + version + "\", \"url\": \"" + url + "\", \"sha256\": \"" + Sha + "\", \"size\": 1234}";
        }

        [Fact]
        public void ManifestIsReadAndItsRulesHold() {
            // A leading byte-order mark, a "v" before the version and escaped slashes are all
            // accepted.
            UpdateManifest m = UpdateCore.ParseManifest("\uFEFF" + Manifest("v4.0.1", "https:\\/\\/www.sellarix.info\\/x.exe"));
            Assert.Equal("4.0.1", m.Version);
            Assert.Equal("https://www.sellarix.info/x.exe", m.Url);
            Assert.Equal(Sha.ToLowerInvariant(), m.Sha256);
            Assert.Equal(1234, m.Size);
            // A four-part version, a host outside the update site and a digest of the wrong length
            // each throw.
            Assert.Throws<InvalidDataException>(() => UpdateCore.ParseManifest(Manifest("4.0.1.2", "https://sellarix.info/x.exe")));
            Assert.Throws<InvalidDataException>(() => UpdateCore.ParseManifest(Manifest("4.0.1", "https://example.org/x.exe")));
            Assert.Throws<InvalidDataException>(() => UpdateCore.ParseManifest(Manifest("4.0.1", "https://sellarix.info/x.exe").Replace(Sha, "abc")));
        }

        [Fact]
        public void VersionsCompareByNumber() {
            Assert.Equal(new Version(1, 2, 0, 0), UpdateCore.ParseVersion("v1.2"));
            Assert.Null(UpdateCore.ParseVersion("1.2.3.4.5"));
            // Parts compare as numbers, so 4.0.10 is newer than 4.0.0; 4.0 equals 4.0.0; text that
            // is not a version is never newer.
            Assert.True(UpdateCore.IsNewer("4.0.0", "4.0.10"));
            Assert.False(UpdateCore.IsNewer("4.0.0", "4.0"));
            Assert.False(UpdateCore.IsNewer("4.0.0", "next"));
        }

        [Fact]
        public void OnlyTheUpdateSiteOverHttpsIsAllowed() {
            Assert.True(UpdateCore.UrlAllowed(UpdateCore.ManifestUrl));
            Assert.False(UpdateCore.UrlAllowed("http://sellarix.info/v.json"));
            // A port, user info or a host that only starts with the site's name is refused.
            Assert.False(UpdateCore.UrlAllowed("https://sellarix.info:8443/v.json"));
            Assert.False(UpdateCore.UrlAllowed("https://user@sellarix.info/v.json"));
            Assert.False(UpdateCore.UrlAllowed("https://sellarix.info.example.org/v.json"));
        }

        [Fact]
        public void ChecksAreDueDailyAndAlertsFollowTheEvent() {
            var now = new DateTime(2026, 12, 16, 10, 0, 0, DateTimeKind.Utc);
            // With no earlier check it is due. Exactly 24 h is due, one second less is not, and a
            // last check in the future counts as due.
            Assert.True(UpdateCore.Due("", now));
            Assert.False(UpdateCore.Due("2026-12-15T10:00:01+00:00", now));
            Assert.True(UpdateCore.Due("2026-12-15T10:00:00+00:00", now));
            Assert.True(UpdateCore.Due("2026-12-16T12:00:00+00:00", now));   // clock moved back
            // An up-to-date result raises a balloon only on a manual check, while a rollback
            // raises one even on an automatic check.
            Assert.False(UpdateCore.ShouldAlert(UpdateEvent.UpToDate, false));
            Assert.True(UpdateCore.ShouldAlert(UpdateEvent.UpToDate, true));
            Assert.True(UpdateCore.ShouldAlert(UpdateEvent.RolledBack, false));
        }
    }
}

/*
 * Registering a mod normalises its GitHub repository URL into an id and refuses other URLs or a
 * missing name; registering a mod or an achievement again reuses the kept record and updates it
 * while keeping progress; bad keys, targets and names are refused.
 */
using System;
using System.Linq;
using Xunit;

namespace CustomAchievements.Tests
{
    public class RegistryTests : GameTest
    {
        [Fact]
        public void ThePluginLoadsAndAModRegistersByItsGitHubUrl()
        {
            Assert.Contains("[Info:Custom Achievements] Custom Achievements v0.0.0 loaded", Log);
            AchievementMod mod = AchievementRegistry.RegisterMod("http://www.GitHub.com/Owner/Repo.git/tree/main", "Sample");
            Assert.Equal("github.com/owner/repo", mod.Id);
        }

        [Fact]
        public void OnlyGitHubRepositoryUrlsAndANamePass()
        {
            // Surrounding spaces, query, fragment and trailing slash are also stripped.
            foreach (string url in new[] { "https://github.com/Owner/Repo", "github.com/owner/repo/", " https://github.com/owner/repo?tab=readme#top " })
                Assert.Equal("github.com/owner/repo", AchievementRegistry.RegisterMod(url, "Sample").Id);
            // Refused: null or blank input, a host other than GitHub, no repository part, a space
            // in the owner, and a repository that is only ".git".
            foreach (string url in new[] { null, " ", "https://gitlab.com/owner/repo", "https://github.com/owner", "https://github.com/own er/repo", "https://github.com/owner/.git" })
                Assert.Throws<ArgumentException>(() => AchievementRegistry.RegisterMod(url, "Sample"));
            Assert.Throws<ArgumentNullException>(() => AchievementRegistry.RegisterMod("https://github.com/owner/repo", null));
        }

        [Fact]
        public void RegisteringAModAgainReturnsItInstalledUnderTheNewName()
        {
            // The mod is saved in one session and not registered in the next, so its record loads
            // as not installed.
            Mod("Old Name");
            Preload();
            Restart();
            Preload();
            ModRecord kept = Store.SnapshotMods().Single();
            Assert.False(kept.Installed);

            // Registering again gives the same id and the very same record, now installed and
            // carrying the new name.
            Assert.Equal(Mod().Id, Mod("New Name").Id);
            Assert.Same(kept, Store.SnapshotMods().Single());
            Assert.True(kept.Installed);
            Assert.Equal("New Name", kept.Name.English);
        }

        [Fact]
        public void RegisteringAnAchievementAgainUpdatesItAndKeepsProgress()
        {
            Preload();
            // The key is lowercased in the id, which ends with "#" plus the key; a null
            // description is stored as empty text.
            Achievement first = Mod().Register("Boss.Kill", "Boss", null, 5);
            first.AddProgress(3);
            AchRecord record = Store.SnapshotMods().Single().Achievements.Single();
            Assert.EndsWith("#boss.kill", first.Id);
            Assert.Equal("", record.Description.ToString());

            // A different-case key matches the same achievement: progress 3 is kept, the target
            // becomes 10, and name, description, icon and sandbox flag are replaced.
            Achievement again = Mod().Register("boss.kill", "Boss slayer", "Kill bosses", 10, AchIcon.Item(1), true);
            Assert.Equal(first.Id, again.Id);
            Assert.Equal((3L, 10L), (again.Progress, again.Target));
            Assert.Equal(("Boss slayer", "Kill bosses", "item:1", true), (record.Name.English, record.Description.English, record.IconRef, record.AllowSandbox));
        }

        [Fact]
        public void BadKeysTargetsAndNamesAreRefused()
        {
            AchievementMod mod = Mod();
            // Refused keys: null, empty, containing a space, a non-ASCII letter, and one 101
            // characters long.
            foreach (string key in new[] { null, "", "has space", "naïve", new string('k', 101) })
                Assert.Throws<ArgumentException>(() => mod.Register(key, "Name", null));
            // A target of 0 is out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => mod.Register("key", "Name", null, 0));
            Assert.Throws<ArgumentNullException>(() => mod.Register("key", null, null));
        }
    }
}

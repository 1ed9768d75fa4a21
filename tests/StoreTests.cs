/*
 * The save file round-trips progress, keeps mods that are no longer installed, is written two
 * seconds after the last change or at once on quit, is named per account, is set aside as a bad
 * copy when damaged or newer, still loads in the version-one layout, and unlocks when a target is
 * lowered below saved progress.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace CustomAchievements.Tests
{
    public class StoreTests : GameTest
    {
        [Fact]
        public void ProgressIsSavedAndRestoredAndAModNotInstalledKeepsItsRecords()
        {
            // The second session registers nothing, so the log lists the mod as not installed and
            // frozen with 0 of 1 unlocked.
            Achievement a = Mod().Register("a", "A", null, 5);
            Preload();
            a.AddProgress(2);
            Restart();
            Preload();
            Assert.Contains("github.com/owner/sample (Sample Mod, not installed, frozen): 0/1 unlocked", Log);

            // By the third start a .bak copy exists, and registering again restores progress 2.
            Restart();
            Assert.True(File.Exists(SaveFile + ".bak"));
            Achievement again = Mod().Register("a", "A", null, 5);
            Preload();
            Assert.Equal(2, again.Progress);
        }

        [Fact]
        public void ChangesAreSavedTwoSecondsAfterTheLastOneAndAtOnceOnQuit()
        {
            Achievement a = Mod().Register("a", "A", null, 5);
            Preload();
            // The change comes 1.2 s after load; 1.2 s later nothing is written, and after another
            // 0.9 s (2.1 s since the change) the file exists, so the delay counts from the change.
            Thread.Sleep(1200);
            a.AddProgress(1);
            Thread.Sleep(1200);
            Frame();
            Assert.False(File.Exists(SaveFile));
            Thread.Sleep(900);
            Frame();
            Assert.True(File.Exists(SaveFile));

            // This change is too recent for the timer, but quitting writes it right away.
            a.AddProgress(1);
            Restart();
            Achievement again = Mod().Register("a", "A", null, 5);
            Preload();
            Assert.Equal(2, again.Progress);
        }

        [Fact]
        public void EachAccountHasItsOwnFile()
        {
            // A Steam account with id 42 gets Steam_42.dat instead of local.dat.
            AccountData.me = new AccountData { platform = AccountPlatform.Steam, userId = 42 };
            Preload();
            Restart();
            Assert.True(File.Exists(Path.Combine(SaveDir, "Steam_42.dat")));
            Assert.False(File.Exists(SaveFile));
        }

        [Fact]
        public void ADamagedOrNewerFileIsKeptAsABadCopyAndReplaced()
        {
            Directory.CreateDirectory(SaveDir);
            // The second content is taken as a file from a newer version, as the log check at the
            // end shows.
            byte[] newer = { 0x43, 0x41, 0x63, 0x68, 3, 0, 0, 0, 0, 0, 0, 0 };
            foreach (byte[] content in new[] { new byte[] { 1, 2, 3 }, newer })
            {
                // Bad copies from the previous round are removed, so Single finds only this
                // round's copy.
                foreach (string bad in Directory.GetFiles(SaveDir, "local.dat.bad-*")) File.Delete(bad);
                File.WriteAllBytes(SaveFile, content);
                Preload();
                // The unreadable file is kept byte for byte as a local.dat.bad-* copy.
                Assert.Equal(content, File.ReadAllBytes(Directory.GetFiles(SaveDir, "local.dat.bad-*").Single()));
                Restart();
                // After the restart a new file with the "CAch" header replaces it.
                Assert.Equal("CAch", Encoding.ASCII.GetString(File.ReadAllBytes(SaveFile), 0, 4));
            }
            Assert.Contains("file version 3 is newer than this mod", Log);
        }

        [Fact]
        public void AVersionOneFileLoads()
        {
            Directory.CreateDirectory(SaveDir);
            // A version-one file is written by hand holding one mod with one achievement, target 5
            // and progress 2, which the loader must accept.
            using (var w = new BinaryWriter(File.Create(SaveFile)))
            {
                w.Write(0x68634143);
                w.Write(1);
                w.Write(1);
                w.Write("github.com/owner/sample");
                AchText.En("Sample Mod").Write(w);
                w.Write(1);
                w.Write("a");
                AchText.En("A").Write(w);
                AchText.Empty().Write(w);
                w.Write(5L);
                w.Write(2L);
                w.Write(false);
                w.Write(0L);
            }
            Achievement a = Mod().Register("a", "A", null, 5);
            Preload();
            Assert.Equal(2, a.Progress);
        }

        [Fact]
        public void ATargetLoweredBelowTheStoredProgressUnlocks()
        {
            Achievement a = Mod().Register("a", "A", null, 10);
            Preload();
            a.SetProgress(6);
            Restart();
            Achievement lowered = Mod().Register("a", "A", null, 5);
            Preload();
            Assert.True(lowered.Unlocked);
            Assert.Single(Cards);
        }
    }
}

/*
 * Progress rules: values are clamped, reaching the target unlocks exactly once with one popup, and
 * progress is refused before load, after unlock, for records kept from a save, and in sandbox
 * games.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CustomAchievements.Tests
{
    public class ProgressTests : GameTest
    {
        [Fact]
        public void ReachingTheTargetUnlocksOnceAndShowsOnePopup()
        {
            Achievement a = Mod().Register("kills", "Killer", "Kill three", 3);
            Preload();
            // Negative progress clamps to 0.
            a.SetProgress(-4);
            Assert.Equal(0, a.Progress);
            a.AddProgress(2);
            Assert.Equal((2L, false), (a.Progress, a.Unlocked));

            // Setting 5 with a target of 3 unlocks and clamps to 3; the later Unlock and
            // SetProgress(1) change nothing, and two frames still give one card and one log line.
            a.SetProgress(5);
            a.Unlock();
            a.SetProgress(1);
            Frame();
            Frame();
            Assert.Equal((3L, true, false), (a.Progress, a.Unlocked, a.CanProgress));
            Assert.Single(Cards);
            Assert.Single(Regex.Matches(Log, "Achievement unlocked: "));
        }

        [Fact]
        public void NothingMovesBeforeLoadAfterUnlockForAKeptRecordOrInASandbox()
        {
            Achievement a = Mod().Register("a", "A", null, 2);
            Mod().Register("kept", "Kept", null);
            // Before Preload, CanProgress is false and AddProgress is ignored.
            a.AddProgress(1);
            Assert.Equal((false, 0L), (a.CanProgress, a.Progress));
            Preload();
            a.Unlock();
            Assert.Equal((true, false), (a.Unlocked, a.CanProgress));

            Restart();
            Mod().Register("a", "A", null, 2);
            Preload();
            // "kept" exists only as a saved record its mod did not register this session, so an
            // Achievement built on it can neither progress nor unlock.
            var kept = new Achievement(Store.SnapshotMods().Single().Find("kept"));
            kept.Unlock();
            Assert.Equal((false, false), (kept.CanProgress, kept.Unlocked));

            // In a sandbox game only the achievement registered with the sixth argument true
            // unlocks.
            GameMain.data = new GameData { gameDesc = { isSandboxMode = true } };
            Achievement plain = Mod().Register("plain", "Plain", null), sandbox = Mod().Register("sandbox", "Sandbox", null, 1, null, true);
            plain.Unlock();
            sandbox.Unlock();
            Assert.Equal((false, true), (plain.Unlocked, sandbox.Unlocked));
        }
    }
}

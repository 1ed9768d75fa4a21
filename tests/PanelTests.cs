/*
 * Covers the mod view the plug-in adds to the statistics window's achievement tab: the toggle's
 * label and placement, how cards are grouped, sorted and laid out in a grid, throttled rebuilds,
 * the switch back to the official view, and what happens when the integration fails. Tests open
 * the tab with OpenPanel, switch views by invoking the toggle's onClick, and run a Frame so the
 * view redraws.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CustomAchievements.Tests
{
    public class PanelTests : GameTest
    {
        /// <summary>
        /// Titles are joined in on-screen order, so a single string checks both which cards are in
        /// a group and their order.
        /// </summary>
        private static string Titles(string group) => string.Join(", ", ModCards(group).Select(c => c.titleText.text));

        [Fact]
        public void TheToggleSwitchesToTheModViewAndBack()
        {
            AchievementMod mod = Mod();
            Achievement done = mod.Register("done", "Done", "All done"), half = mod.Register("half", "Half", "Halfway", 4);
            mod.Register("todo", "Todo", null);
            mod.Register("later", "Later", null);
            Preload();
            done.Unlock();
            half.AddProgress(2);
            OpenPanel();
            Text label = Toggle.GetComponentInChildren<Text>();
            Assert.Equal("Mod Achievements", label.text);
            // The toggle sits left of the progress label's visible text: textLeft is where that
            // right-aligned text begins (anchor x plus the rect's right edge minus the preferred
            // width). The toggle's x plus half its width lies 16 units left of that, on the same
            // y.
            RectTransform toggle = (RectTransform)Toggle.transform, progressLabel = Panel.GetComponentsInChildren<Text>(true).Single(t => t.text == "Achievement progress").rectTransform;
            float textLeft = progressLabel.anchoredPosition.x + progressLabel.rect.xMax - progressLabel.GetComponent<Text>().preferredWidth;
            Assert.Equal((textLeft - 16, progressLabel.anchoredPosition.y), (toggle.anchoredPosition.x + toggle.sizeDelta.x / 2, toggle.anchoredPosition.y));

            // The first click shows the mod view; the label now offers the way back, and all three
            // official containers are hidden.
            Toggle.onClick.Invoke();
            Frame();
            Assert.Equal("Official Achievements", label.text);
            Assert.False(Panel.unlockedContainerRect.gameObject.activeSelf || Panel.inProgressContainerRect.gameObject.activeSelf || Panel.lockedContainerRect.gameObject.activeSelf);
            Assert.Equal(("Done", "Half", "Todo, Later"), (Titles("Unlocked"), Titles("In Progress"), Titles("Locked")));
            UIAchievementEntry card = ModCards("In Progress").Single();
            // The description gets the mod's name appended on a new line inside a half-transparent
            // white colour tag.
            Assert.Equal("Halfway\n<color=#ffffff80>From: Sample Mod</color>", card.descText.text);
            // 2 of 4 gives a bar filled to 0.5, and the progress row is shown only for cards with
            // progress.
            Assert.Equal(("2 / 4", 0.5f, true), (card.progressText.text, card.progressBar.fillAmount, card.progressRect.gameObject.activeSelf));
            Assert.False(ModCards("Locked")[0].progressRect.gameObject.activeSelf);
            // In the mod view the overall counter counts mod achievements: 1 of 4 unlocked.
            Assert.Equal("1 / 4", Panel.overallProgressText.text);

            Toggle.onClick.Invoke();
            Frame();
            Assert.Equal("Mod Achievements", label.text);
            Assert.True(Panel.unlockedContainerRect.gameObject.activeSelf && Panel.topTipText.gameObject.activeSelf);
            Assert.Empty(ModCards("Locked"));
            // Back in the official view the mod cards are gone and the counter shows the game's
            // own figure again.
            Assert.Equal("1 / 3", Panel.overallProgressText.text);
        }

        [Fact]
        public void GroupsAreSortedAndLaidOutInAGridOfFourWithoutRoomForAnEmptyGroup()
        {
            // A second mod is saved in one session and not registered after the restart, so its
            // achievement stays as a record of a mod that is not installed.
            AchievementRegistry.RegisterMod("https://github.com/owner/other", "Other").Register("gone", "Gone", null);
            Preload();
            Restart();
            AchievementMod mod = Mod();
            Achievement[] unlocked = { mod.Register("u0", "U0", null), mod.Register("u1", "U1", null) };
            Achievement[] progress = { mod.Register("p0", "P0", null, 4), mod.Register("p1", "P1", null, 4), mod.Register("p2", "P2", null, 4) };
            for (int i = 0; i < 4; i++) mod.Register("l" + i, "L" + i, null);
            Preload();
            // The sleep makes the two unlock times differ; "U1, U0" below shows that the earliest
            // unlock comes first.
            unlocked[1].Unlock();
            Thread.Sleep(5);
            unlocked[0].Unlock();
            for (int i = 0; i < 3; i++) progress[i].SetProgress(new[] { 1, 3, 2 }[i]);
            OpenPanel();
            Toggle.onClick.Invoke();

            // In Progress is sorted by progress, highest first (3, 2, 1 → P1, P2, P0); Locked
            // lists the installed mod's cards before the card of the mod that is not installed.
            Assert.Equal(("U1, U0", "P1, P2, P0", "L0, L1, L2, L3, Gone"), (Titles("Unlocked"), Titles("In Progress"), Titles("Locked")));
            Assert.EndsWith("From: Other (not installed)</color>", ModCards("Locked")[4].descText.text);
            // Rows hold four cards: the fifth locked card wraps to the second row at x 8, y −351,
            // while the second card sits at x 278, y −41, giving a column step of 270 and a row
            // step of 310.
            Assert.Equal(new Vector2(8, -351), ModCards("Locked")[4].selfRect.anchoredPosition);
            Assert.Equal(new Vector2(278, -41), ModCards("Locked")[1].selfRect.anchoredPosition);
            // Groups are stacked: a one-row group takes 359 plus a 16 gap, so 0, −375, −750.
            Assert.Equal(new[] { 0f, -375f, -750f }, new[] { "Unlocked", "In Progress", "Locked" }.Select(g => ModCards(g)[0].selfRect.parent.localPosition.y));
            // Content height is the sum of the groups: two one-row groups of 359, two gaps of 16,
            // and Locked with two rows at 669 (359 + 310).
            Assert.Equal(359 + 16 + 359 + 16 + 669, Panel.scrollViewConent.sizeDelta.y);

            // Once the In Progress items are unlocked, toggling off and on rebuilds the view.
            foreach (Achievement a in progress) a.Unlock();
            Toggle.onClick.Invoke();
            Toggle.onClick.Invoke();
            Assert.Empty(ModCards("In Progress"));
            // The empty group takes no room: Unlocked now holds five cards, two rows of 669 plus a
            // 16 gap, so Locked starts at −685.
            Assert.Equal(-685f, ModCards("Locked")[0].selfRect.parent.localPosition.y);
        }

        [Fact]
        public void TheModViewRebuildsOnAChangeAtMostTwiceASecond()
        {
            // The title has English and simplified Chinese text, so a later language switch is
            // visible.
            Achievement a = Mod().Register("a", AchText.En("Count").ZhCN("计数"), null, 10);
            Preload();
            a.SetProgress(1);
            OpenPanel();
            Toggle.onClick.Invoke();
            // A change made right after the view was built is not shown on the next frame:
            // rebuilds are throttled.
            a.SetProgress(2);
            Frame();
            Assert.Equal("1 / 10", ModCards("In Progress")[0].progressText.text);
            // Once 600 ms have passed, the next frame rebuilds and shows the new progress.
            Thread.Sleep(600);
            Frame();
            Assert.Equal("2 / 10", ModCards("In Progress")[0].progressText.text);

            // A language change also triggers a rebuild: after the wait the card title and the
            // toggle label appear in Chinese.
            CatAPI.Lang.Lcid = 2052;
            Thread.Sleep(600);
            Frame();
            Assert.Equal("计数", ModCards("In Progress")[0].titleText.text);
            Assert.Equal("官方成就", Toggle.GetComponentInChildren<Text>().text);
        }

        [Fact]
        public void OpeningThePanelOnAnOfficialAchievementGoesBackToTheOfficialView()
        {
            Preload();
            OpenPanel();
            Toggle.onClick.Invoke();
            // The game marks an official entry for highlighting when the panel opens on it; the
            // next frame then returns to the official view.
            Panel.highlightingEntries.Add(Panel.lockedContainerRect.GetComponentInChildren<UIAchievementEntry>(true));
            Frame();
            Assert.Equal("Mod Achievements", Toggle.GetComponentInChildren<Text>().text);
            Assert.True(Panel.lockedContainerRect.gameObject.activeSelf);
        }

        [Fact]
        public void AFailingPanelStaysOffReportsOnceAndProgressIsStillSaved()
        {
            Achievement a = Mod().Register("a", "A", null, 5);
            // Removing this button makes the plug-in's panel integration fail.
            Panel.enableAchBtn = null;
            Preload();
            OpenPanel();
            Frame();
            a.AddProgress(2);
            // Over several frames and a progress change, the disable message is logged exactly
            // once and an error notice is shown.
            Assert.Single(Regex.Matches(Log, "Achievement panel integration disabled"));
            Assert.Contains("[Notice:Error] Custom Achievements: Custom achievements could not be added to the achievement panel", Log);

            // Progress added after the failure is still saved on quit and restored in the next
            // session.
            Restart();
            Achievement again = Mod().Register("a", "A", null, 5);
            Preload();
            Assert.Equal(2, again.Progress);
        }
    }
}

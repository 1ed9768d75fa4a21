/*
 * Unlocks go through the game's popup group: cards come newest first with title, text and icon, a
 * plain tip appears when the group is not ready, a failing popup is logged without stopping the
 * save, and clicking a card reveals its achievement in the mod view.
 */
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace CustomAchievements.Tests
{
    public class PopupTests : GameTest
    {
        [Fact]
        public void EachUnlockShowsTheGamesPopupCardNewestFirst()
        {
            Achievement first = Mod().Register("first", "First", "The first one");
            Achievement second = Mod().Register("second", "Second", "The second one", 1, AchIcon.FromPng(Png("embedded")));
            Preload();
            first.Unlock();
            Frame();
            second.Unlock();
            Frame();
            // The second unlock's card comes first.
            Assert.Equal(new[] { "Second", "First" }, Cards.Select(c => c.titleText.text));
            UIVariousPopupCard card = Cards[0];
            // The newest card sits at y 0 and shows the 7-wide embedded PNG.
            Assert.Equal(("The second one", 7, 0f), (card.contentText.text, card.iconImage.sprite.texture.width, card.rectTrans.anchoredPosition.y));
            // The card carries no game data object.
            Assert.Null(card.data);
            Assert.True(card.gameObject.activeInHierarchy);
        }

        [Fact]
        public void WithoutAReadyPopupGroupTheGameShowsAPlainTipInItsLanguage()
        {
            Achievement a = Mod().Register("a", AchText.En("Found it").ZhCN("找到了"), null);
            Preload();
            // With the group not initialised, the plug-in falls back to a plain tip; with Lcid
            // 2052 that tip's text is in Chinese.
            Ui.variousPopupGroup.inited = false;
            CatAPI.Lang.Lcid = 2052;
            a.Unlock();
            Frame();
            Assert.Contains("[Tip] 成就解锁：找到了", Log);
            Assert.Empty(Cards);
        }

        [Fact]
        public void AFailingPopupIsLoggedAndTheFramesSaveStillHappens()
        {
            Achievement a = Mod().Register("a", "A", null);
            Preload();
            // Without the card prefab, building the popup card fails.
            Ui.variousPopupGroup.achievementCardPrefab = null;
            a.Unlock();
            // The wait passes the two-second save delay, so the same frame that fails the popup
            // must still write the save.
            Thread.Sleep(2100);
            Frame();
            Assert.Contains("[Warning:Custom Achievements] Unlock popup failed", Log);
            Assert.True(File.Exists(SaveFile));
        }

        [Fact]
        public void ALeftClickOnThePopupCardRevealsItsAchievementInTheModView()
        {
            Preload();
            // Six unlocks put the newest one, A5, sixth in the Unlocked group and so on the grid's
            // second row.
            for (int i = 0; i < 6; i++)
            {
                Mod().Register("a" + i, "A" + i, null).Unlock();
                Frame();
            }
            // A left click on the newest card opens the statistics window at once, on the
            // achievement panel.
            Cards[0].GetComponent<IPointerUpHandler>().OnPointerUp(new PointerEventData { button = PointerEventData.InputButton.Left });
            Assert.True(Ui.statWindow.active && Panel.gameObject.activeSelf);
            // On the next frame the mod view is shown (the label offers the way back) with A5 at
            // index 5.
            Frame();
            Assert.Equal("Official Achievements", Toggle.GetComponentInChildren<Text>().text);
            Assert.Equal("A5", ModCards("Unlocked")[5].titleText.text);
            // The scroll puts A5's row in view: the second row's offset, 310 plus the first row's
            // 41, less 30.
            Assert.Equal(310 + 41 - 30, Panel.scrollViewConent.anchoredPosition.y);
        }

        [Fact]
        public void AnotherButtonOrADragDoesNothing()
        {
            Preload();
            Mod().Register("a", "A", null).Unlock();
            Frame();
            var card = Cards[0].GetComponent<IPointerUpHandler>();
            // A right click and a left-button drag are both ignored, so the window stays closed.
            card.OnPointerUp(new PointerEventData { button = PointerEventData.InputButton.Right });
            card.OnPointerUp(new PointerEventData { button = PointerEventData.InputButton.Left, dragging = true });
            Frame();
            Assert.False(Ui.statWindow.active);
        }
    }
}

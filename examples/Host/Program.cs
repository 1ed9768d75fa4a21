// The host example: does the host's part for the plug-in (the game, the mod loader and the engine's frame
// loop, on the stand-ins of stubs/) and a sample mod's calls, and prints what the screen shows.
// Usage: dotnet run --project examples/Host -- <data folder> [language LCID]
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CustomAchievements;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    internal static class Program
    {
        private static GameObject loader;

        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Host <data folder> [language LCID]");
                return 2;
            }
            // The game: its achievement folder, no account, its language, its UI and one item.
            GameConfig.achievementFolder = Path.Combine(Path.GetFullPath(args[0]), "achievements");
            AccountData.me = new AccountData();
            CatAPI.Lang.Lcid = args.Length > 1 ? int.Parse(args[1]) : 1033;
            LDB.items.Add(new ItemProto { ID = 1001, iconPath = "Icons/iron-ore" });
            UIGame ui = GameScene.Build().uiGame;

            // The mod loader.
            loader = new GameObject("BepInEx_Manager");
            loader.AddComponent<Plugin>();

            // A sample mod registers itself and its achievements.
            AchievementMod mod = AchievementRegistry.RegisterMod("https://github.com/example/sample-mod", AchText.En("Sample Mod").ZhCN("示例模组"));
            Achievement first = mod.Register("first-light", AchText.En("First Light").ZhCN("第一道光"), AchText.En("Start the sample mod.").ZhCN("启动示例模组。"),
                1, AchIcon.FromEmbeddedPng(typeof(Program).Assembly, "SampleMod.star.png"));
            Achievement ore = mod.Register("ore-miner", AchText.En("Ore Miner").ZhCN("矿工"), AchText.En("Mine 6 iron ore.").ZhCN("开采 6 块铁矿。"), 6, AchIcon.Item(1001));
            mod.Register("long-haul", AchText.En("Long Haul").ZhCN("长途"), AchText.En("Travel 100 light years.").ZhCN("航行 100 光年。"), 100);

            // The engine runs frames; the game's preload finishes after the first.
            Frames(1);
            VFPreload.done = true;
            Frames(1);
            first.Unlock();
            ore.AddProgress(2);
            Frames(125);
            Show("after the sample mod's progress", ui);

            // The player opens the statistics window on its achievement tab, switches to the mod view,
            // then clicks the newest popup card.
            ui.OpenProductionWindow();
            ui.statWindow.OnTabButtonClick(5);
            Frames(2);
            Show("statistics window opened on achievements", ui);
            Button toggle = Toggle(ui.statWindow.achievementPanelUI);
            string label = toggle.GetComponentInChildren<Text>().text;
            toggle.onClick.Invoke();
            Frames(2);
            Show("clicked the toggle \"" + label + "\"", ui);
            UIVariousPopupCard newest = PopupCards(ui).FirstOrDefault();
            if (newest == null) Console.WriteLine("(no popup card to click this run)");
            else
            {
                newest.GetComponent<IPointerUpHandler>().OnPointerUp(new PointerEventData { button = PointerEventData.InputButton.Left });
                Frames(2);
                Show("left click on the popup card \"" + newest.titleText.text + "\"", ui);
            }

            // The engine quits.
            loader.SendMessage("OnApplicationQuit");
            loader.SendMessage("OnDestroy");
            return 0;
        }

        /// <summary>Frames of 20 ms: Update, then LateUpdate.</summary>
        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                loader.SendMessage("Update");
                loader.SendMessage("LateUpdate");
                Thread.Sleep(20);
            }
        }

        private static UIVariousPopupCard[] PopupCards(UIGame ui) =>
            ui.variousPopupGroup.GetComponentsInChildren<UIVariousPopupCard>().OrderByDescending(c => c.rectTrans.anchoredPosition.y).ToArray();

        /// <summary>The plug-in's "Mod Achievements" toggle on the panel.</summary>
        private static Button Toggle(UIAchievementPanel panel) =>
            panel.GetComponentsInChildren<Button>(true).Single(b => b.name == "ModAchievementToggle");

        private static void Show(string step, UIGame ui)
        {
            Console.WriteLine("== " + step);
            foreach (UIVariousPopupCard card in PopupCards(ui))
                Console.WriteLine("popup card: " + card.titleText.text + " | " + card.contentText.text + " | icon " + card.iconImage.sprite.texture.width + " px");
            UIAchievementPanel panel = ui.statWindow.achievementPanelUI;
            if (!panel.gameObject.activeInHierarchy) return;
            Console.WriteLine("toggle: " + Toggle(panel).GetComponentInChildren<Text>().text);
            foreach (UIAchievementEntry card in panel.scrollViewConent.GetComponentsInChildren<UIAchievementEntry>())
            {
                RectTransform box = (RectTransform)card.selfRect.parent;
                Console.WriteLine(box.name + ": " + card.titleText.text + " | " + (card.descText.text ?? "").Replace("\n", " ") +
                    (card.progressRect.gameObject.activeSelf ? " | " + card.progressText.text : "") + (card.icon.sprite != null ? " | icon " + card.icon.sprite.texture.width + " px" : "") +
                    " | at (" + card.selfRect.anchoredPosition.x + ", " + (box.anchoredPosition.y + card.selfRect.anchoredPosition.y) + ")");
            }
            Console.WriteLine("overall: " + panel.overallProgressText.text + ", scrolled to " + panel.scrollViewConent.anchoredPosition.y);
        }
    }
}

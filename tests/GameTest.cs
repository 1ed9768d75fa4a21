// Test helper: each test runs the plug-in as the loader and the engine run it, in a fresh game: a new
// achievement folder, the plug-in's static store and views reset by reflection, the game's UI built, the
// plug-in added to a GameObject, frames run through SendMessage, and the console (the log) captured.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomAchievements.Tests
{
    public abstract class GameTest : IDisposable
    {
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        private static readonly TextWriter stdout = Console.Out;
        private readonly StringWriter console = new StringWriter();
        private readonly string root = Path.Combine(Path.GetTempPath(), "ca-test-" + Guid.NewGuid().ToString("N"));
        private GameObject host;

        protected GameTest()
        {
            Console.SetOut(console);
            GameConfig.achievementFolder = Path.Combine(root, "Achievements");
            AccountData.me = new AccountData();
            GameMain.data = null;
            CatAPI.Lang.Lcid = 1033;
            LDB.items.Clear();
            LDB.achievements.Clear();
            StartSession();
        }

        protected string Log => console.ToString();
        protected string SaveDir => Path.Combine(root, "CustomAchievements");
        protected string SaveFile => Path.Combine(SaveDir, "local.dat");
        protected static UIGame Ui => UIRoot.instance.uiGame;
        protected static UIAchievementPanel Panel => Ui.statWindow.achievementPanelUI;
        protected static List<UIVariousPopupCard> Cards => (List<UIVariousPopupCard>)Hide(typeof(UIVariousPopupGroup), "cards").GetValue(Ui.variousPopupGroup);

        /// <summary>A new session: the plug-in's static state as at start, the game's UI, the plug-in loaded.</summary>
        protected void StartSession()
        {
            VFPreload.done = false;
            typeof(Store).GetProperty("Loaded", Hidden).SetValue(null, false);
            Hide(typeof(Store), "dirty").SetValue(null, false);
            Hide(typeof(PanelView), "pendingReveal").SetValue(null, null);
            foreach (FieldInfo store in new[] { Hide(typeof(Store), "mods"), Hide(typeof(Store), "justUnlocked"), Hide(typeof(IconCache), "pngSprites") })
                store.FieldType.GetMethod("Clear").Invoke(store.GetValue(null), null);
            GameScene.Build();
            host = new GameObject("BepInEx_Manager");
            host.AddComponent<Plugin>();
        }

        private static FieldInfo Hide(Type type, string name) => type.GetField(name, Hidden);

        protected void Frame()
        {
            host.SendMessage("Update");
            host.SendMessage("LateUpdate");
        }

        /// <summary>The game's preload finishes; this frame loads the store.</summary>
        protected void Preload()
        {
            VFPreload.done = true;
            Frame();
        }

        /// <summary>The game quits as the engine quits it, and starts again.</summary>
        protected void Restart()
        {
            host.SendMessage("OnApplicationQuit");
            host.SendMessage("OnDestroy");
            StartSession();
        }

        protected static AchievementMod Mod(string name = "Sample Mod") => AchievementRegistry.RegisterMod("https://github.com/owner/sample", name);

        protected static byte[] Png(string name)
        {
            using (var stream = new MemoryStream())
            {
                typeof(GameTest).Assembly.GetManifestResourceStream("Tests." + name + ".png").CopyTo(stream);
                return stream.ToArray();
            }
        }

        /// <summary>The player opens the statistics window on its achievement tab.</summary>
        protected void OpenPanel()
        {
            Ui.OpenProductionWindow();
            Ui.statWindow.OnTabButtonClick(5);
            Frame();
        }

        protected static Button Toggle => Panel.GetComponentsInChildren<Button>(true).Single(b => b.name == "ModAchievementToggle");

        /// <summary>The mod view's cards on screen, by group: "Unlocked", "In Progress" or "Locked".</summary>
        protected static UIAchievementEntry[] ModCards(string group) =>
            Panel.scrollViewConent.GetComponentsInChildren<UIAchievementEntry>().Where(e => e.selfRect.parent.name == group + "_Mod").ToArray();

        public void Dispose()
        {
            Console.SetOut(stdout);
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}

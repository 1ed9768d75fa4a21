/*
 * BepInEx entry point that loads the achievement store once the game's preload is done and saves
 * it on a schedule and at shutdown. It also pops a notice for each newly unlocked achievement and
 * drives the panel view in LateUpdate. If the panel view throws, it is switched off for the rest
 * of the session.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using CatAPI;

namespace CustomAchievements
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.cat.dsp.catapi", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.jalnomex.dsp.customachievements";
        public const string PluginName = "Custom Achievements";
        public const string PluginVersion = "0.0.0";
        public const string GitHubUrl = "https://mods.example/custom-achievements";

        /// <summary>
        /// Static so the static helpers in this class can log.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Once set, the panel view is skipped until the plugin is reloaded.
        /// </summary>
        private bool panelFailed;

        private void Awake()
        {
            Log = Logger;
            Log.LogInfo(PluginName + " v" + PluginVersion + " loaded");
        }

        // Persist first: a thrown unlock popup must never cost a save.
        private void Update()
        {
            // Load runs only while the store is unloaded and after the game's preload has
            // finished.
            if (!Store.Loaded && VFPreload.done) Store.Load();
            Store.SaveIfDue();
            ShowUnlocks();
        }

        private void LateUpdate()
        {
            // Panel work waits until the store is loaded.
            if (panelFailed || !Store.Loaded) return;
            try { PanelView.LateUpdate(); }
            catch (Exception ex)
            {
                // The first exception disables further calls, logs the full exception and reports
                // a single notice, instead of failing every frame.
                panelFailed = true;
                Log.LogError("Achievement panel integration disabled: " + ex);
                CatAPI.Harness.Report(NoticeLevel.Error, PluginName,
                    "自定义成就无法接入成就面板，成就仍会正常记录。详情见日志。",
                    "Custom achievements could not be added to the achievement panel; progress is still recorded. See the log.",
                    null, null);
            }
        }

        /// <summary>
        /// Saving on both quit and destroy covers either shutdown path.
        /// </summary>
        private void OnApplicationQuit() { Store.Save(); }

        private void OnDestroy() { Store.Save(); }

        private static void ShowUnlocks()
        {
            // Each unlock gets its own try, so one failed popup does not stop the rest.
            foreach (AchRecord record in Store.TakeJustUnlocked())
            {
                try
                {
                    // When the custom popup returns false, a plain realtime tip is shown instead.
                    if (UnlockPopup.Show(record)) continue;
                    UIRealtimeTip.Popup((string)CatAPI.Lang.En("Achievement unlocked: ").ZhCN("成就解锁：") + record.Name, true);
                }
                catch (Exception ex) { Log.LogWarning("Unlock popup failed: " + ex.Message); }
            }
        }
    }
}

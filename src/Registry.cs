using System.Collections.Generic;

namespace CustomAchievements
{
    /// <summary>A mod that registers achievements, with the achievements it holds.</summary>
    internal sealed class ModRecord
    {
        internal string Id;            // "github.com/<owner>/<repo>", from the mod's repository URL
        internal AchText Name;         // display name
        internal bool Installed;       // the registering mod's plugin is running right now
        internal readonly List<AchRecord> Achievements = new List<AchRecord>();

        internal AchRecord Find(string key)
        {
            // Linear search that returns the first match; keys are compared with ordinal string
            // equality.
            foreach (AchRecord a in Achievements) if (a.Key == key) return a;
            return null;
        }
    }

    /// <summary>One registered achievement; persisted progress outlives unregistered mods.</summary>
    internal sealed class AchRecord
    {
        internal ModRecord Mod;
        internal string Key;           // key within its mod
        /// <summary>
        /// Built on every read from the mod id and key, joined by '#', so it follows changes to
        /// either.
        /// </summary>
        internal string FullId { get { return Mod.Id + "#" + Key; } }
        internal AchText Name, Description;
        /// <summary>
        /// Target defaults to 1, which makes an achievement single-step unless set otherwise.
        /// </summary>
        internal long Target = 1, Progress;
        internal bool Unlocked;
        /// <summary>
        /// Sort key for the unlocked group; rows with equal ticks keep no guaranteed order.
        /// </summary>
        internal long UnlockedUtcTicks;
        internal bool Registered;      // false once restored from disk but not re-registered this session
        internal bool AllowSandbox;

        internal string IconRef;       // icon reference, in the form of AchIcon.Ref
        internal byte[] IconPng;       // PNG icon bytes
    }
}

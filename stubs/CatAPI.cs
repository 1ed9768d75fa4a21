// Stand-in for the CatAPI mod (namespace CatAPI): the game's language and the notices shown to the user
// (on the console). Only the members the plug-in uses.
using System;

namespace CatAPI
{
    public enum NoticeLevel { Error }

    /// <summary>English text with a Chinese variant, picked by the game's language.</summary>
    public sealed class Lang
    {
        /// <summary>The game's current language as an LCID; the host sets it.</summary>
        public static int Lcid = 1033;

        private readonly string en;
        private string zh;

        private Lang(string en) { this.en = en; }

        public static Lang En(string en) => new Lang(en);

        public Lang ZhCN(string zh)
        {
            this.zh = zh;
            return this;
        }

        /// <summary>Chinese when the primary language of <see cref="Lcid"/> is Chinese (4), else English.</summary>
        public static explicit operator string(Lang text) => (Lcid & 1023) == 4 && text.zh != null ? text.zh : text.en;
    }

    public static class Harness
    {
        /// <summary>Shows a notice to the user in the current language.</summary>
        public static void Report(NoticeLevel level, string source, string zh, string en, object detail, object action)
        {
            Console.WriteLine("[Notice:" + level + "] " + source + ": " + (string)Lang.En(en).ZhCN(zh));
        }
    }
}

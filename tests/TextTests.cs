/*
 * AchText picks the exact language, then one with the same primary language, then English, and
 * keeps its translations through a save and load.
 */
using System.Linq;
using Xunit;

namespace CustomAchievements.Tests
{
    public class TextTests : GameTest
    {
        [Fact]
        public void TextShowsTheExactLanguageThenTheSamePrimaryLanguageThenEnglishAndSurvivesASave()
        {
            AchText text = AchText.En("Hello").ZhCN("你好").FrFR("Bonjour");
            // 1036 matches French exactly; 1028 shares the Chinese primary language with zh-CN;
            // 1031 has no match and falls back to English.
            foreach ((int lcid, string shown) in new[] { (1036, "Bonjour"), (1028, "你好"), (1031, "Hello") })
            {
                CatAPI.Lang.Lcid = lcid;
                Assert.Equal(shown, text.ToString());
            }

            // Saved and reloaded, the record's name still gives the Chinese text.
            Mod().Register("a", text, null);
            Preload();
            Restart();
            Preload();
            CatAPI.Lang.Lcid = 2052;
            Assert.Equal("你好", Store.SnapshotMods().Single().Find("a").Name.ToString());
        }
    }
}

/*
 * Each icon source (game item, vanilla achievement, resource path, raw PNG bytes, embedded PNG) is
 * turned into a sprite, bad input is refused, and PNG icons are keyed, stored on disk and
 * rendered. Every test starts from the fresh game GameTest builds, so LDB prototypes and the icon
 * files under the save folder begin empty. Sprites are told apart by texture width, because the
 * expected widths differ for each source.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CustomAchievements.Tests
{
    public class IconTests : GameTest
    {
        [Fact]
        public void EachIconSourceReachesThePopupAsASpriteOfItsOwnSize()
        {
            // These prototypes let AchIcon.Item(1001) and AchIcon.VanillaAchievement(7) resolve to
            // their icon paths rather than to the fallback icon.
            LDB.items.Add(new ItemProto { ID = 1001, iconPath = "Icons/item" });
            LDB.achievements.Add(new AchievementProto { ID = 7, iconPath = "Icons/achievement" });
            // Each pair is an icon and the texture width expected on its popup card; the
            // transparent PNG is 2 pixels wide and the embedded one 7, as later tests also rely
            // on.
            var icons = new[]
            {
                (AchIcon.Item(1001), 3), (AchIcon.VanillaAchievement(7), 5), (AchIcon.Resource("Icons/resource"), 6),
                (AchIcon.FromPng(Png("transparent")), 2), (AchIcon.FromEmbeddedPng(typeof(IconTests).Assembly, "Tests.embedded.png"), 7),
            };
            // Preload first, because before the store loads an unlock does nothing (see
            // ProgressTests).
            Preload();
            foreach ((AchIcon icon, int size) in icons)
            {
                // Each icon gets a new key, so every unlock adds a card; cards are newest first,
                // so Cards[0] is this icon's card once the frame has run.
                Mod().Register("icon" + size, "Icon", null, 1, icon).Unlock();
                Frame();
                Assert.Equal(size, Cards[0].iconImage.sprite.texture.width);
            }
        }

        [Fact]
        public void BadIconInputIsAnArgumentException()
        {
            Assert.Throws<ArgumentException>(() => AchIcon.Resource(""));
            // A null array, a truncated header and eight zero bytes are all refused when the icon
            // is made.
            foreach (byte[] png in new[] { null, new byte[] { 0x89, 0x50, 0x4E, 0x47 }, new byte[8] })
                Assert.Throws<ArgumentException>(() => AchIcon.FromPng(png));
            Assert.Throws<ArgumentException>(() => AchIcon.FromEmbeddedPng(typeof(IconTests).Assembly, "Tests.missing.png"));
        }

        [Fact]
        public void TheSamePngBytesGiveTheSameKey()
        {
            // The key is "png:" plus 40 lowercase hex digits; the same bytes loaded from the
            // embedded resource give the same key, so the key depends only on the content.
            string key = AchIcon.FromPng(Png("embedded")).Ref;
            Assert.Matches("^png:[0-9a-f]{40}$", key);
            Assert.Equal(key, AchIcon.FromEmbeddedPng(typeof(IconTests).Assembly, "Tests.embedded.png").Ref);
        }

        [Fact]
        public void AnUnknownOrBrokenIconShowsTheDefaultIcon()
        {
            // The fallback is a 16-pixel sprite, and Assert.Same shows that every icon that cannot
            // be resolved gets this very instance.
            Sprite fallback = IconCache.Get(null, null);
            Assert.Equal(16, fallback.texture.width);
            // Unlike the inputs in BadIconInputIsAnArgumentException, these bytes are accepted by
            // FromPng; the failure only shows when they are decoded, and that falls back.
            byte[] broken = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4, 5 };
            foreach (AchIcon icon in new[] { AchIcon.Item(99), AchIcon.VanillaAchievement(99), AchIcon.Resource("Icons/none"), AchIcon.FromPng(broken) })
                Assert.Same(fallback, IconCache.Get(icon.Ref, icon.Png));
        }

        [Fact]
        public void APngIconIsStoredOnceAndServesItsRecordAfterARestart()
        {
            AchIcon icon = AchIcon.FromPng(Png("embedded"));
            // The stored file is named by the key without its four-character "png:" prefix, in the
            // icons folder.
            string file = Path.Combine(SaveDir, "icons", icon.Ref.Substring(4) + ".png");
            Mod().Register("a", "A", null, 1, icon);
            Preload();
            Restart();
            // After the first session the PNG is on disk byte for byte.
            Assert.Equal(Png("embedded"), File.ReadAllBytes(file));
            // A known write time is stamped on the file, so any rewrite in the next session would
            // change it.
            var written = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(file, written);

            Mod().Register("a", "A", null, 1, icon);
            Preload();
            Restart();
            // Registering the same icon again leaves the stored file untouched.
            Assert.Equal(written, File.GetLastWriteTimeUtc(file));

            // In the third session nothing is registered, yet the record kept in the save still
            // yields the 7-wide sprite.
            Preload();
            AchRecord kept = Store.SnapshotMods().Single().Find("a");
            Assert.Equal(7, IconCache.Get(kept.IconRef, kept.IconPng).texture.width);
        }

        [Fact]
        public void TransparentPixelsTakeTheAlphaWeightedAverageColour()
        {
            AchIcon icon = AchIcon.FromPng(Png("transparent"));
            Color32[] pixels = IconCache.Get(icon.Ref, icon.Png).texture.GetPixels32();
            // An opaque red pixel and a blue pixel at alpha 85 keep their colours. Fully
            // transparent pixels take the alpha-weighted average of the visible ones: weights 255
            // and 85, so red = 255·255/340 = 191.25 → 191 and blue = 255·85/340 = 63.75 → 63.
            Assert.Equal(new Color32(255, 0, 0, 255), pixels[0]);
            Assert.Equal(new Color32(0, 0, 255, 85), pixels[1]);
            Assert.Equal(new Color32(191, 0, 63, 0), pixels[2]);
            Assert.Equal(pixels[2], pixels[3]);
        }
    }
}

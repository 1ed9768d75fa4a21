/*
 * Turns AchIcon reference strings into Unity sprites. Get wraps Resolve so that any exception is
 * logged, and any null or failed result is replaced by the default icon embedded in this DLL.
 * Resolve splits "kind:value" and looks the sprite up in the game's item table, the achievement
 * table, Resources, or PNG bytes. PNG sprites are cached per hash in a static dictionary. ToSprite
 * decodes the bytes, bleeds color into transparent pixels and builds a mipmapped texture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CustomAchievements
{
    /// <summary>
    /// Resolves icon references to sprites. See <see cref="AchIcon"/>.
    /// </summary>
    internal static class IconCache
    {
        private static readonly Dictionary<string, Sprite> pngSprites = new Dictionary<string, Sprite>();
        private const string DefaultIconResource = "CustomAchievements.res.default_icon.png";
        private static Sprite fallback;

        /// <summary>
        /// A missing or broken icon falls back to <see cref="DefaultIconResource"/>.
        /// </summary>
        internal static Sprite Get(string reference, byte[] png)
        {
            Sprite sprite = null;
            try { sprite = Resolve(reference, png); }
            catch (Exception ex) { Plugin.Log?.LogWarning("Icon " + reference + " failed: " + ex.Message); }
            // Falling back covers null results as well as exceptions, for example an unknown kind
            // or an item id that does not exist.
            return sprite != null ? sprite : Fallback();
        }

        private static Sprite Resolve(string reference, byte[] png)
        {
            if (string.IsNullOrEmpty(reference)) return null;
            // The reference is split at the first colon only, so "res:a:b" gives the value "a:b".
            int colon = reference.IndexOf(':');
            if (colon < 0) return null;
            string kind = reference.Substring(0, colon), value = reference.Substring(colon + 1);
            switch (kind)
            {
                case "item":
                    if (!int.TryParse(value, out int itemId)) return null;
                    return LDB.items.Select(itemId)?.iconSprite;
                case "ach":
                    if (!int.TryParse(value, out int achId)) return null;
                    return LDB.achievements.Select(achId)?.iconSprite;
                case "res":
                    return Resources.Load<Sprite>(value);
                case "png":
                    return PngSprite(value, png);
                default:
                    return null;
            }
        }

        private static Sprite PngSprite(string hash, byte[] png)
        {
            // Null results are cached too. A hash whose bytes were missing or failed to decode
            // returns null every time after the first, without retrying.
            if (pngSprites.TryGetValue(hash, out var cached)) return cached;
            // Bytes passed in by the caller are used first. Otherwise the bytes are looked up by
            // hash through Store.ReadIcon.
            byte[] data = png ?? Store.ReadIcon(hash);
            Sprite sprite = data == null ? null : ToSprite(data);
            pngSprites[hash] = sprite;
            return sprite;
        }

        /// <summary>The default icon, loaded from this DLL's resources on first use.</summary>
        private static Sprite Fallback()
        {
            // The default sprite is built once and kept. If ToSprite returned null, the next call
            // tries again.
            if (fallback != null) return fallback;
            using (Stream stream = typeof(IconCache).Assembly.GetManifestResourceStream(DefaultIconResource))
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                fallback = ToSprite(ms.ToArray());
            }
            return fallback;
        }

        private static Sprite ToSprite(byte[] png)
        {
            // A placeholder 2x2 is required for LoadImage to grow it to the PNG's dimensions.
            var tmp = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                // A decode failure returns null, which Get then replaces with the fallback icon.
                if (!tmp.LoadImage(png)) return null;

                // The decoded image is copied into a new texture created with mipmaps, so the mip
                // chain matches the PNG's real size.
                var tex = new Texture2D(tmp.width, tmp.height, TextureFormat.RGBA32, true)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear,
                    anisoLevel = 4,
                };
                tex.SetPixels32(BleedTransparent(tmp.GetPixels32()));
                // makeNoLongerReadable drops the CPU copy of the pixels, so this texture's pixels
                // cannot be read back afterwards.
                tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            finally { UnityEngine.Object.Destroy(tmp); }
        }

        /// <summary>
        /// Fill fully transparent pixels with the image's alpha-weighted average color, so that
        /// filtered edges do not blend toward the color hidden behind transparent pixels.
        /// </summary>
        private static Color32[] BleedTransparent(Color32[] pixels)
        {
            // Sums are weighted by alpha and kept in long. For example, pixels (255,0,0,255) and
            // (0,0,255,128) give r=65025, b=32640 and weight=383, so the fill color is (169,0,85).
            long r = 0, g = 0, b = 0, weight = 0;
            foreach (var p in pixels)
            {
                r += p.r * p.a;
                g += p.g * p.a;
                b += p.b * p.a;
                weight += p.a;
            }
            // A fully transparent image is returned unchanged, which avoids dividing by zero.
            if (weight == 0) return pixels;
            // The fill keeps alpha 0, so these pixels stay invisible and only their color changes.
            // The array is changed in place.
            var fill = new Color32((byte)(r / weight), (byte)(g / weight), (byte)(b / weight), 0);
            for (int i = 0; i < pixels.Length; i++)
                if (pixels[i].a == 0) pixels[i] = fill;
            return pixels;
        }
    }
}

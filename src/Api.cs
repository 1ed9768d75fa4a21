using System;
using System.Collections.Generic;

namespace CustomAchievements
{
    /// <summary>
    /// Icon reference for an achievement. Use <see cref="Item"/> or <see cref="VanillaAchievement"/>
    /// to reuse an existing game sprite, <see cref="Resource"/> to load a sprite through Unity's
    /// Resources, or <see cref="FromPng"/> to ship your own PNG.
    /// </summary>
    public sealed class AchIcon
    {
        // "item:<protoId>" | "ach:<protoId>" | "png:<sha1>" | "res:<resource path>" | null (default icon)
        internal readonly string Ref;
        /// <summary>
        /// Only set by FromPng; Resolve uses it before the stored icon file, so a freshly created
        /// icon draws without a disk read.
        /// </summary>
        internal readonly byte[] Png;

        private AchIcon(string reference, byte[] png)
        {
            Ref = reference;
            Png = png;
        }

        /// <summary>Reuse a sprite from the game's item table, by item proto id.</summary>
        public static AchIcon Item(int itemId) => new AchIcon("item:" + itemId, null);

        /// <summary>Reuse the icon of a vanilla achievement, by proto id.</summary>
        public static AchIcon VanillaAchievement(int achievementId) => new AchIcon("ach:" + achievementId, null);

        /// <summary>
        /// Load a sprite asset through Unity's Resources, by resource path.
        /// </summary>
        public static AchIcon Resource(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("Resource path is required", nameof(path));
            return new AchIcon("res:" + path, null);
        }

        /// <summary>
        /// Use an in-memory PNG, identified by the SHA-1 hash of its content.
        /// </summary>
        public static AchIcon FromPng(byte[] png)
        {
            // Only the first four signature bytes are checked, but at least eight are required;
            // anything else still fails later in LoadImage and falls back to the default icon.
            if (png == null || png.Length < 8 || png[0] != 0x89 || png[1] != 0x50 || png[2] != 0x4E || png[3] != 0x47)
                throw new ArgumentException("Not a PNG image", nameof(png));
            // The lowercase hex SHA-1 becomes the "png:" key, so identical PNG bytes from
            // different mods share one cache entry and one stored file.
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                var hash = new System.Text.StringBuilder();
                foreach (var b in sha.ComputeHash(png)) hash.Append(b.ToString("x2"));
                // Cloned so a caller mutating its array afterwards cannot change pixels that no
                // longer match the hash.
                return new AchIcon("png:" + hash, (byte[])png.Clone());
            }
        }

        /// <summary>Load a PNG embedded in an assembly, e.g. <c>assembly.GetManifestResourceStream("MyMod.icon.png")</c>.</summary>
        public static AchIcon FromEmbeddedPng(System.Reflection.Assembly assembly, string resourceName)
        {
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                // GetManifestResourceStream returns null for an unknown name; this turns that into
                // an ArgumentException naming the resource.
                if (stream == null) throw new ArgumentException("Embedded resource not found: " + resourceName, nameof(resourceName));
                using (var ms = new System.IO.MemoryStream())
                {
                    stream.CopyTo(ms);
                    return FromPng(ms.ToArray());
                }
            }
        }
    }

    /// <summary>Entry point: register your mod once, then its achievements.</summary>
    public static class AchievementRegistry
    {
        /// <summary>
        /// Declare a mod. The GitHub repository URL is the identity.
        /// </summary>
        /// <param name="githubUrl">e.g. "https://github.com/owner/repo"</param>
        /// <param name="name">Category display name; every language can be supplied.</param>
        public static AchievementMod RegisterMod(string githubUrl, AchText name)
        {
            if (!GitHubId.TryNormalize(githubUrl, out var id))
                throw new ArgumentException("Expected a GitHub repository URL like https://github.com/owner/repo, got: " + githubUrl, nameof(githubUrl));
            if (name == null) throw new ArgumentNullException(nameof(name));
            // GetOrAdd makes a repeat registration with the same id return a handle to the
            // existing record instead of failing.
            return new AchievementMod(Store.GetOrAddMod(id, name));
        }
    }

    /// <summary>Handle to one mod's achievement category.</summary>
    public sealed class AchievementMod
    {
        private readonly ModRecord record;

        internal AchievementMod(ModRecord record) { this.record = record; }

        /// <summary>Stable identifier, derived from the GitHub repository: "github.com/&lt;owner&gt;/&lt;repo&gt;".</summary>
        public string Id => record.Id;

        /// <summary>
        /// Register an achievement of <paramref name="target"/> (or 1, for one-shot event achievements).
        /// <paramref name="key"/> must be letters / digits / '-' / '_' / '.'.
        /// </summary>
        public Achievement Register(string key, AchText name, AchText description, long target = 1, AchIcon icon = null, bool allowSandbox = false)
        {
            // The key is validated before lower-casing, so "Boss.Kill" and "boss.kill" end up as
            // the same achievement.
            if (!GitHubId.IsKey(key)) throw new ArgumentException("Achievement key must use letters, digits, '-', '_' or '.', got: " + key, nameof(key));
            if (name == null) throw new ArgumentNullException(nameof(name));
            // A target of 1 is the one-shot case; zero or negative is rejected because progress
            // could never meet it meaningfully.
            if (target < 1) throw new ArgumentOutOfRangeException(nameof(target), "target must be at least 1");
            // A null description becomes empty text, since AchText.En refuses an empty English
            // string.
            AchRecord rec = Store.GetOrAddAchievement(record, key.ToLowerInvariant(), name, description ?? AchText.Empty(), target, icon, allowSandbox);
            return new Achievement(rec);
        }
    }

    /// <summary>Handle to one achievement.</summary>
    public sealed class Achievement
    {
        private readonly AchRecord rec;

        internal Achievement(AchRecord rec) { this.rec = rec; }

        /// <summary>"github.com/&lt;owner&gt;/&lt;repo&gt;#&lt;key&gt;".</summary>
        public string Id => rec.FullId;

        public long Target => rec.Target;

        /// <summary>Current progress.</summary>
        public long Progress { get { lock (Store.Sync) return rec.Progress; } }

        /// <summary>True once unlocked.</summary>
        public bool Unlocked { get { lock (Store.Sync) return rec.Unlocked; } }

        /// <summary>
        /// Whether this achievement can currently make progress.
        /// </summary>
        public bool CanProgress { get { lock (Store.Sync) return Store.CanProgress(rec); } }

        /// <summary>Grant the achievement now.</summary>
        public void Unlock() => Store.Unlock(rec);

        /// <summary>Set progress to an absolute value.</summary>
        public void SetProgress(long value) => Store.SetProgress(rec, value);

        /// <summary>Add to progress. Counter-style achievements: AddProgress(1) per occurrence.</summary>
        public void AddProgress(long delta) => Store.AddProgress(rec, delta);
    }

    /// <summary>Text with a mandatory English translation and optional overrides per language.</summary>
    public sealed class AchText
    {
        private readonly string en;
        private readonly Dictionary<int, string> text = new Dictionary<int, string>();

        /// <summary>
        /// Null is coerced to "" here because Read and Empty bypass the non-empty check in En.
        /// </summary>
        private AchText(string en) { this.en = en ?? ""; }

        /// <summary>English text. Required.</summary>
        public static AchText En(string en)
        {
            // Enforces that every displayed text has a last-resort value when no language matches.
            if (string.IsNullOrEmpty(en)) throw new ArgumentException("English text is required / 必须提供英文", nameof(en));
            return new AchText(en);
        }

        internal static AchText Empty() => new AchText("");

        /// <summary>Treating an English string as <see cref="AchText"/> is allowed.</summary>
        public static implicit operator AchText(string en) => En(en);

        /// <summary>Simplified Chinese. Key: 2052 / zh-CN.</summary>
        public AchText ZhCN(string value) => Set(2052, value);
        /// <summary>French. Key: 1036 / fr-FR.</summary>
        public AchText FrFR(string value) => Set(1036, value);
        /// <summary>German. Key: 1031 / de-DE.</summary>
        public AchText DeDE(string value) => Set(1031, value);
        /// <summary>Spanish. Key: 3082 / es-ES.</summary>
        public AchText EsES(string value) => Set(3082, value);
        /// <summary>Japanese. Key: 1041 / ja-JP.</summary>
        public AchText JaJP(string value) => Set(1041, value);
        /// <summary>Korean. Key: 1042 / ko-KR.</summary>
        public AchText KoKR(string value) => Set(1042, value);
        /// <summary>Add text by LCID; a null or empty value is ignored.</summary>
        public AchText Set(int lcid, string value)
        {
            // Skipping empty values keeps ToString from ever returning an empty override over the
            // English text.
            if (!string.IsNullOrEmpty(value)) text[lcid] = value;
            return this;
        }

        /// <summary>The English text.</summary>
        public string English => en;

        public override string ToString()
        {
            int lcid = CatAPI.Lang.Lcid;
            if (text.TryGetValue(lcid, out var hit)) return hit;
            // The low 10 bits of an LCID are the primary language, so a zh-TW client (1028)
            // matches zh-CN text (2052), both giving 4.
            int lang = lcid & 1023;
            // Dictionary order decides which of several same-language variants wins when the exact
            // LCID is absent.
            foreach (var kv in text)
                if ((kv.Key & 1023) == lang) return kv.Value;
            return en;
        }

        internal void Write(System.IO.BinaryWriter w)
        {
            // Layout: English string, override count, then (lcid, text) pairs; Read must consume
            // fields in exactly this order.
            w.Write(en);
            w.Write(text.Count);
            foreach (var kv in text) { w.Write(kv.Key); w.Write(kv.Value); }
        }

        internal static AchText Read(System.IO.BinaryReader r)
        {
            var t = new AchText(r.ReadString());
            int n = r.ReadInt32();
            // Going through Set drops any empty value, so a round trip cannot reintroduce empty
            // overrides.
            for (int i = 0; i < n; i++) { int lcid = r.ReadInt32(); t.Set(lcid, r.ReadString()); }
            return t;
        }
    }
}

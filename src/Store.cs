/*
 * Keeps every mod's custom achievements in memory and persists them to one binary file per
 * account. Registration calls add or refresh mod and achievement records, progress calls move them
 * toward their targets, and unlocks are queued for TakeJustUnlocked to hand on. All shared state
 * is guarded by Sync, and each change goes through MarkDirty, which bumps Version and restarts the
 * delay that SaveIfDue waits out before Save writes the file. Load must run before progress
 * counts: until then CanProgress refuses every change, and Read merges the stored state into
 * records that may already be registered.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CustomAchievements
{
    internal static class Store
    {
        private const int Magic = 0x68634143; // CAch
        /// <summary>
        /// Read accepts files up to this format; format 1 files carry no icon string per
        /// achievement.
        /// </summary>
        private const int FormatVersion = 2;
        /// <summary>
        /// Seconds without a change before SaveIfDue writes, so a burst of progress updates ends in
        /// one save.
        /// </summary>
        private const double SaveDelaySeconds = 2.0;

        /// <summary>
        /// Lock for all state here; the public methods take it, and the Locked helpers and FindMod
        /// assume it is already held. Monitor locks are reentrant, so AddProgress can call
        /// SetProgress while holding it.
        /// </summary>
        internal static readonly object Sync = new object();
        internal static bool Loaded { get; private set; }

        private static string path;
        private static bool dirty;
        private static DateTime lastChangeUtc;

        /// <summary>
        /// Records are never removed here; mods read from the file that are not registered this
        /// session stay with Installed false.
        /// </summary>
        private static readonly List<ModRecord> mods = new List<ModRecord>();
        /// <summary>
        /// Unlocks waiting to be shown, filled by UnlockLocked, including unlocks found while
        /// loading, and drained by TakeJustUnlocked.
        /// </summary>
        private static readonly Queue<AchRecord> justUnlocked = new Queue<AchRecord>();

        /// <summary>
        /// Registration path. Adds the mod if it is new, or marks a known one as installed
        /// again, and takes the name it registers with.
        /// </summary>
        internal static ModRecord GetOrAddMod(string id, AchText name)
        {
            lock (Sync)
            {
                ModRecord rec = FindMod(id);
                if (rec == null)
                {
                    rec = new ModRecord { Id = id };
                    mods.Add(rec);
                }
                rec.Name = name;
                rec.Installed = true;
                MarkDirty();
                return rec;
            }
        }

        /// <summary>
        /// Registering again overwrites display data and target but leaves Progress and Unlocked
        /// alone, so stored progress survives a restart.
        /// </summary>
        internal static AchRecord GetOrAddAchievement(ModRecord mod, string key, AchText name,
            AchText description, long target, AchIcon icon, bool allowSandbox)
        {
            lock (Sync)
            {
                AchRecord rec = mod.Find(key);
                if (rec == null)
                {
                    rec = new AchRecord { Mod = mod, Key = key };
                    mod.Achievements.Add(rec);
                }
                rec.Name = name;
                rec.Description = description;
                rec.Target = target;
                rec.AllowSandbox = allowSandbox;
                // A null icon clears both the reference and the bytes.
                rec.IconRef = icon != null ? icon.Ref : null;
                rec.IconPng = icon != null ? icon.Png : null;
                rec.Registered = true;
                MarkDirty();
                Plugin.Log?.LogInfo("Registered achievement " + rec.FullId);
                return rec;
            }
        }

        internal static bool CanProgress(AchRecord rec)
        {
            // Nothing changes before Load, so early progress cannot be overwritten by the file;
            // unlocked achievements stay final and unregistered ones stay frozen.
            if (!Loaded || rec.Unlocked || !rec.Registered)
            {
                return false;
            }
            GameData data = GameMain.data;
            // Sandbox games block progress unless the achievement allows it; with no game data at
            // all, progress is allowed.
            return rec.AllowSandbox || data == null || !data.gameDesc.isSandboxMode;
        }

        /// <summary>Absolute value. Queues the unlock popup when the target is reached.</summary>
        internal static void SetProgress(AchRecord rec, long value)
        {
            lock (Sync)
            {
                if (!CanProgress(rec))
                {
                    return;
                }
                // Negative values clamp to 0. With Target 10, SetProgress(rec, 12) unlocks and
                // stores Progress 10, while SetProgress(rec, 7) stores 7.
                if (value < 0)
                {
                    value = 0;
                }
                if (value >= rec.Target)
                {
                    UnlockLocked(rec);
                    return;
                }
                // Only a real change marks dirty, so repeating the same value neither restarts the
                // save delay nor bumps Version.
                if (value != rec.Progress)
                {
                    rec.Progress = value;
                    MarkDirty();
                }
            }
        }

        internal static void AddProgress(AchRecord rec, long delta)
        {
            lock (Sync)
            {
                // Reading Progress and passing the sum happen under one lock, so concurrent adds
                // are not lost; Progress 3 with delta 4 becomes SetProgress(rec, 7).
                SetProgress(rec, rec.Progress + delta);
            }
        }

        internal static void Unlock(AchRecord rec)
        {
            lock (Sync)
            {
                if (CanProgress(rec))
                {
                    UnlockLocked(rec);
                }
            }
        }

        /// <summary>
        /// Caller must hold Sync. CanProgress is not checked here, which lets Read unlock
        /// registered records while loading.
        /// </summary>
        private static void UnlockLocked(AchRecord rec)
        {
            rec.Progress = rec.Target;
            rec.Unlocked = true;
            rec.UnlockedUtcTicks = DateTime.UtcNow.Ticks;
            justUnlocked.Enqueue(rec);
            MarkDirty();
            Plugin.Log?.LogInfo("Achievement unlocked: " + rec.FullId);
        }

        internal static List<AchRecord> TakeJustUnlocked()
        {
            lock (Sync)
            {
                // Copying and clearing under the lock hands each queued unlock to exactly one
                // caller.
                List<AchRecord> list = new List<AchRecord>(justUnlocked);
                justUnlocked.Clear();
                return list;
            }
        }

        internal static List<ModRecord> SnapshotMods()
        {
            lock (Sync)
            {
                // The sort works on a copy of the list, so callers can iterate it without Sync;
                // the records inside are still shared.
                List<ModRecord> list = new List<ModRecord>(mods);
                // Installed mods first.
                list.Sort(delegate(ModRecord a, ModRecord b)
                {
                    if (a.Installed != b.Installed)
                    {
                        return a.Installed ? -1 : 1;
                    }
                    return string.Compare(a.Name.ToString(), b.Name.ToString(),
                        StringComparison.CurrentCultureIgnoreCase);
                });
                return list;
            }
        }

        private static ModRecord FindMod(string id)
        {
            foreach (ModRecord m in mods)
            {
                if (m.Id == id)
                {
                    return m;
                }
            }
            return null;
        }

        private static void MarkDirty()
        {
            dirty = true;
            lastChangeUtc = DateTime.UtcNow;
            // Version lets readers notice any change without comparing records.
            Version++;
        }

        internal static int Version { get; private set; }

        /// <summary>
        /// Icons live in an icons folder beside the save file; the path is only valid once Load has
        /// set path.
        /// </summary>
        private static string IconDir { get { return Path.Combine(Path.GetDirectoryName(path), "icons"); } }

        /// <summary>
        /// Returns the stored PNG bytes for an icon hash, or null if there are none.
        /// </summary>
        internal static byte[] ReadIcon(string hash)
        {
            // The hash check limits the name to 40 lowercase hex characters, so the reference
            // cannot point outside IconDir.
            if (!Loaded || !IsHash(hash))
            {
                return null;
            }
            string file = Path.Combine(IconDir, hash + ".png");
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        /// <summary>
        /// Accepts exactly 40 lowercase hex digits; uppercase letters or any other length fail.
        /// </summary>
        private static bool IsHash(string s)
        {
            if (s == null || s.Length != 40)
            {
                return false;
            }
            foreach (char c in s)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs inside Save under Sync. Only references of the form png: followed by a hash are
        /// written, so png:&lt;40 hex digits&gt; becomes &lt;hash&gt;.png in IconDir; a file
        /// already there is not rewritten.
        /// </summary>
        private static void WriteIcons()
        {
            foreach (ModRecord mod in mods)
            {
                foreach (AchRecord rec in mod.Achievements)
                {
                    if (rec.IconPng == null || rec.IconRef == null
                         || !rec.IconRef.StartsWith("png:", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    string file = rec.IconRef.Substring(4);
                    if (!IsHash(file))
                    {
                        continue;
                    }
                    string iconPath = Path.Combine(IconDir, file + ".png");
                    if (!File.Exists(iconPath))
                    {
                        Directory.CreateDirectory(IconDir);
                        File.WriteAllBytes(iconPath, rec.IconPng);
                    }
                }
            }
        }

        private static string ResolvePath()
        {
            // GameConfig.achievementFolder is the platform folder; ours is a sibling.
            string platformFolder = GameConfig.achievementFolder.TrimEnd('/', '\\');
            string parent = Path.GetDirectoryName(platformFolder);
            string account = "local";
            // No signed-in account, or any error reading it, leaves the name local.
            try
            {
                if (!AccountData.me.isNull)
                {
                    account = AccountData.me.platform.ToString() + "_" + AccountData.me.userId;
                }
            }
            catch
            {
                // Keep the default account name.
            }
            return Path.Combine(Path.Combine(parent, "CustomAchievements"), account + ".dat");
        }

        internal static void Load()
        {
            lock (Sync)
            {
                // Only the first call loads; later calls return at once, and a missing file simply
                // starts empty.
                if (Loaded)
                {
                    return;
                }
                path = ResolvePath();

                if (File.Exists(path))
                {
                    try
                    {
                        using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
                        {
                            Read(r);
                        }
                    }
                    catch (Exception e)
                    {
                        // Never let a damaged file block other mods' registration. Keep a
                        // copy for inspection, then start clean.
                        string backup = path + ".bad-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                        Plugin.Log?.LogError("Achievement file is unreadable, kept a copy at " + backup
                            + "\n" + e);
                        try
                        {
                            // Overwrite is allowed so a second failure within the same second
                            // still gets copied.
                            File.Copy(path, backup, true);
                        }
                        catch (Exception copyError)
                        {
                            Plugin.Log?.LogError("Backup failed: " + copyError.Message);
                        }
                    }
                }

                Loaded = true;
                // Marking dirty forces a first save, which also stores registrations made before
                // loading; SaveIfDue still waits out the delay since the last change.
                dirty = true;
                Plugin.Log?.LogInfo("Achievement file: " + path);
                foreach (ModRecord m in mods)
                {
                    int done = 0;
                    foreach (AchRecord a in m.Achievements)
                    {
                        if (a.Unlocked)
                        {
                            done++;
                        }
                    }
                    string state = m.Installed ? "installed" : "not installed, frozen";
                    Plugin.Log?.LogInfo("  " + m.Id + " (" + m.Name.English + ", " + state + "): "
                        + done + "/" + m.Achievements.Count + " unlocked");
                }
            }
        }

        internal static void SaveIfDue()
        {
            // Checked without the lock as a cheap early exit; Save checks again under Sync.
            if (!dirty || !Loaded)
            {
                return;
            }
            // A change 1.5 s ago waits; at 2 s or more the file is written.
            if ((DateTime.UtcNow - lastChangeUtc).TotalSeconds < SaveDelaySeconds)
            {
                return;
            }
            Save();
        }

        internal static void Save()
        {
            lock (Sync)
            {
                if (!Loaded || !dirty)
                {
                    return;
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    WriteIcons();
                    // Write to a temp file and move it into place so a crash mid-write
                    // can never leave a truncated save behind.
                    string tmp = path + ".tmp";
                    using (BinaryWriter w = new BinaryWriter(File.Create(tmp)))
                    {
                        Write(w);
                    }
                    // The previous file is kept as .bak, and it is deleted first because File.Move
                    // fails when the target exists.
                    if (File.Exists(path))
                    {
                        File.Copy(path, path + ".bak", true);
                        File.Delete(path);
                    }
                    File.Move(tmp, path);
                    // dirty is cleared only after the move succeeds; on failure it stays set, so
                    // SaveIfDue tries again.
                    dirty = false;
                    Plugin.Log?.LogDebug("Achievement file saved");
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogError("Saving achievements failed: " + e);
                    lastChangeUtc = DateTime.UtcNow; // retry after another delay
                }
            }
        }

        /// <summary>
        /// Layout: magic, format, mod count, then per mod its id, name and achievement count, then
        /// per achievement key, name, description, target, progress, unlocked flag, unlock ticks
        /// and icon reference. Must stay in step with Read; icon bytes go to IconDir, not here.
        /// </summary>
        private static void Write(BinaryWriter w)
        {
            w.Write(Magic);
            w.Write(FormatVersion);
            w.Write(mods.Count);
            foreach (ModRecord mod in mods)
            {
                w.Write(mod.Id);
                mod.Name.Write(w);
                w.Write(mod.Achievements.Count);
                foreach (AchRecord rec in mod.Achievements)
                {
                    w.Write(rec.Key);
                    rec.Name.Write(w);
                    rec.Description.Write(w);
                    w.Write(rec.Target);
                    w.Write(rec.Progress);
                    w.Write(rec.Unlocked);
                    w.Write(rec.UnlockedUtcTicks);
                    // A null reference is stored as an empty string, which Read restores as empty,
                    // not null.
                    w.Write(rec.IconRef ?? "");
                }
            }
        }

        private static void Read(BinaryReader r)
        {
            int magic = r.ReadInt32();
            if (magic != Magic)
            {
                throw new InvalidDataException("not a custom achievement file");
            }
            int format = r.ReadInt32();
            // Older formats are accepted; newer ones are refused instead of misread.
            if (format > FormatVersion)
            {
                throw new InvalidDataException("file version " + format + " is newer than this mod");
            }
            int modCount = r.ReadInt32();
            for (int i = 0; i < modCount; i++)
            {
                string id = r.ReadString();
                AchText name = AchText.Read(r);
                // A mod registered before Load keeps its registered name; only unknown mods take
                // the stored one.
                ModRecord mod = FindMod(id);
                if (mod == null)
                {
                    mod = new ModRecord { Id = id, Name = name, Installed = false };
                    mods.Add(mod); // frozen until its mod is installed again
                }
                int count = r.ReadInt32();
                for (int j = 0; j < count; j++)
                {
                    string key = r.ReadString();
                    AchText aName = AchText.Read(r);
                    AchText description = AchText.Read(r);
                    long target = r.ReadInt64();
                    long progress = r.ReadInt64();
                    bool unlocked = r.ReadBoolean();
                    long ticks = r.ReadInt64();
                    string icon = format >= 2 ? r.ReadString() : "";
                    // For an achievement already registered, its registered name, description,
                    // target and icon win; only progress, unlock state and unlock time come from
                    // the file.
                    AchRecord rec = mod.Find(key);
                    if (rec == null)
                    {
                        rec = new AchRecord
                        {
                            Mod = mod,
                            Key = key,
                            Name = aName,
                            Description = description,
                            Target = target,
                            IconRef = icon
                        };
                        mod.Achievements.Add(rec);
                    }
                    rec.Progress = progress;
                    rec.Unlocked = unlocked;
                    rec.UnlockedUtcTicks = ticks;
                    // Target lowered by an update: keep the unlock.
                    if (!rec.Unlocked && rec.Progress >= rec.Target)
                    {
                        // A registered record is unlocked now and queued for the popup, for
                        // example stored Progress 8 against a new Target 5.
                        if (rec.Registered)
                        {
                            UnlockLocked(rec);
                        }
                        else
                        {
                            // Not registered yet: cap the progress at the target.
                            rec.Progress = rec.Target;
                        }
                    }
                }
            }
        }
    }
}

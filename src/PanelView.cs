/*
 * Adds a second view of mod-registered achievements to the game's achievement panel, switched by a
 * cloned toggle button. LateUpdate runs every frame and attaches to the current panel by cloning
 * its three group containers and its toggle. While the mod view is on, it rebuilds the cards when
 * the store version or the language changes, at most once per half second, and calls Enforce to
 * keep the game's own objects hidden. Rebuild copies records under Store.Sync into Row values,
 * sorts them into unlocked, in-progress and locked groups, creates cards through Fill and Show,
 * and stacks the groups with Layout. Reveal queues an achievement id, which the next LateUpdate
 * scrolls to after switching to the mod view.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CustomAchievements
{
    internal static class PanelView
    {
        /// <summary>
        /// Grid geometry in panel units: card n sits at column n % 4 and row n / 4, offset by
        /// EntryLeft and EntryTop inside its container.
        /// </summary>
        private const int Columns = 4;
        private const int EntryWidth = 270;
        private const int EntryHeight = 310;
        private const int EntryLeft = 8;
        private const int EntryTop = 41;
        /// <summary>
        /// ContainerBottom is the margin under a group's last row; ContainerGap separates two
        /// non-empty groups.
        /// </summary>
        private const int ContainerBottom = 8;
        private const int ContainerGap = 16;
        /// <summary>
        /// Minimum seconds between data-driven rebuilds, so a burst of store changes costs at most
        /// one rebuild per half second; SetMode rebuilds without this check.
        /// </summary>
        private const float RebuildInterval = 0.5f;

        /// <summary>
        /// The panel the clones and cards below belong to; Attach replaces it and resets this state
        /// when the game presents a different panel.
        /// </summary>
        private static UIAchievementPanel panel;
        private static RectTransform unlockedBox;
        private static RectTransform progressBox;
        private static RectTransform lockedBox;
        private static Text toggleText;
        private static bool showMods;
        /// <summary>
        /// Every card created by Fill; Rebuild destroys them all before creating new ones.
        /// </summary>
        private static readonly List<UIAchievementEntry> entries = new List<UIAchievementEntry>();
        /// <summary>
        /// Maps FullId to its card so RevealNow can scroll to it.
        /// </summary>
        private static readonly Dictionary<string, UIAchievementEntry> entriesById = new Dictionary<string, UIAchievementEntry>();
        /// <summary>
        /// Set by Reveal and consumed by the next LateUpdate, once the window is open and the panel
        /// is active.
        /// </summary>
        private static string pendingReveal;
        /// <summary>
        /// Store.Version and language id the current cards were built from; -1 makes the next check
        /// rebuild.
        /// </summary>
        private static int builtVersion = -1;
        private static int builtLcid = -1;
        private static int toggleLcid = -1;
        /// <summary>
        /// Starting at -100 lets the first rebuild pass the interval check at once.
        /// </summary>
        private static float lastRebuildTime = -100f;
        /// <summary>
        /// Total height from Layout, reapplied to the scroll content every frame by Enforce.
        /// </summary>
        private static float contentHeight;
        /// <summary>
        /// Counts from the last rebuild that feed the overall progress bar.
        /// </summary>
        private static int total;
        private static int unlockedCount;

        internal static void LateUpdate()
        {
            UIAchievementPanel current = FindPanel();
            if (current == null) return;
            // Re-attach when the game shows a different panel or when a clone has been destroyed,
            // since a destroyed Unity object compares equal to null.
            if (current != panel || unlockedBox == null || toggleText == null) Attach(current);
            // Nothing is maintained while the panel is hidden; work resumes when it shows again.
            if (!panel.gameObject.activeInHierarchy) return;
            if (CatAPI.Lang.Lcid != toggleLcid) UpdateToggleText();

            // A queued reveal takes priority; otherwise, if the game asks to highlight one of its
            // own entries, the official view is restored so that entry is visible.
            if (pendingReveal != null) RevealNow();
            else if (showMods && panel.highlightingEntries.Count > 0) SetMode(false);   // opened for a specific achievement

            if (showMods)
            {
                // Example: a version bump at t=10.2 after a rebuild at t=10.0 waits until t=10.5;
                // the mismatch persists until then, so it is picked up on that frame.
                if ((Store.Version != builtVersion || CatAPI.Lang.Lcid != builtLcid) && Time.unscaledTime - lastRebuildTime >= RebuildInterval) Rebuild();
                // Runs every frame because the game keeps re-enabling its own objects.
                Enforce();
            }
        }

        /// <summary>
        /// Only queues the id; the scrolling waits for LateUpdate, when the panel exists and is
        /// active.
        /// </summary>
        internal static void Reveal(string fullId)
        {
            // Open the statistics window on its achievement tab.
            UIGame ui = UIRoot.instance.uiGame;
            // Other windows are closed only when the statistics window is shut; an open window
            // just changes tab.
            if (!ui.statWindow.active)
            {
                ui.ShutAllFunctionWindow();
                ui.ShutPlayerInventory();
                ui.OpenProductionWindow();
            }
            ui.statWindow.OnTabButtonClick(5);
            pendingReveal = fullId;
        }

        private static void RevealNow()
        {
            string id = pendingReveal;
            // Cleared before any work, so an unknown id is not retried every frame.
            pendingReveal = null;

            if (!showMods) SetMode(true);                                             // rebuilds entries and layout too
            else if (Store.Version != builtVersion) Rebuild();

            UIAchievementEntry card;
            // An unknown id, or a card destroyed since, leaves the scroll position as it is.
            if (id == null || !entriesById.TryGetValue(id, out card) || card == null) return;
            // The card's y within the scroll content is the container offset plus the card offset.
            // Example: a container at -342 and a card at -41 give y = -383, so the content scrolls
            // to 353 and leaves 30 units above the card; Mathf.Max clamps at the top.
            float y = ((RectTransform)card.selfRect.parent).anchoredPosition.y + card.selfRect.anchoredPosition.y;
            panel.scrollViewConent.anchoredPosition = new Vector2(panel.scrollViewConent.anchoredPosition.x, Mathf.Max(0, -y - 30));
        }

        private static UIAchievementPanel FindPanel()
        {
            UIRoot root = UIRoot.instance;
            // Returns null until the UI root, game UI and statistics window all exist.
            if (root == null || root.uiGame == null || root.uiGame.statWindow == null) return null;
            return root.uiGame.statWindow.achievementPanelUI;
        }

        private static void Attach(UIAchievementPanel target)
        {
            panel = target;
            entries.Clear();
            entriesById.Clear();
            // The new panel starts in the official view; builtVersion -1 forces a rebuild on the
            // first switch to the mod view.
            showMods = false;
            builtVersion = -1;

            // The clones sit beside the originals under the same parent, so they share the scroll
            // content.
            unlockedBox = CloneContainer(panel.unlockedContainerRect);
            progressBox = CloneContainer(panel.inProgressContainerRect);
            lockedBox = CloneContainer(panel.lockedContainerRect);

            CreateToggle();
            UpdateToggleText();
        }

        /// <summary>One achievement group's container, reused by the mod entries.</summary>
        private static RectTransform CloneContainer(RectTransform source)
        {
            GameObject box = UnityEngine.Object.Instantiate(source.gameObject, source.parent, false);
            box.name = source.name + "_Mod";
            // A clone carries the game's own cards; each entry is rebuilt below, so clear them first.
            foreach (UIAchievementEntry existing in box.GetComponentsInChildren<UIAchievementEntry>(true))
            {
                // Deactivated first because Destroy takes effect only at the end of the frame, so
                // these cards stay hidden until then.
                existing.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(existing.gameObject);
            }
            // Starts hidden; Place activates it only when its group has entries.
            box.SetActive(false);
            return box.transform as RectTransform;
        }

        private static void CreateToggle()
        {
            RectTransform panelRect = (RectTransform)panel.transform;
            GameObject go = UnityEngine.Object.Instantiate(panel.enableAchBtn.gameObject, panelRect, false);
            go.name = "ModAchievementToggle";

            // The clone still carries the game's achievement toggle, with its own text and click behaviour.
            foreach (Localizer component in go.GetComponentsInChildren<Localizer>(true)) UnityEngine.Object.Destroy(component);
            Button button = go.GetComponent<Button>();
            // Replacing the whole event drops every listener copied from the original button, so a
            // click only flips the mode.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(delegate { SetMode(!showMods); });
            toggleText = go.GetComponentInChildren<Text>(true);

            RectTransform rt = (RectTransform)go.transform;
            // Centred anchors and pivot make localPosition the button's centre, which the
            // placement below relies on.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(160, 32);

            // Ends at the game label's left edge with the same gap it uses; placed beside it.
            RectTransform plate = panel.overallProgressImg.rectTransform;
            // The bar's centre and left edge are converted into panel-local space so they can be
            // compared with label bounds.
            Vector3 center = panelRect.InverseTransformPoint(plate.TransformPoint(plate.rect.center));
            float plateLeft = panelRect.InverseTransformPoint(plate.TransformPoint(new Vector3(plate.rect.xMin, 0, 0))).x;
            // Without a matching label, the label is assumed to start 110 units left of the bar.
            float textLeft = ProgressLabelLeft(panelRect, center.y, plateLeft) ?? plateLeft - 110f;
            // The right edge of the 160-wide button sits 16 units left of the label. Example: a
            // label left edge of -300 gives a centre x of -300 - 16 - 80 = -396.
            rt.localPosition = new Vector3(textLeft - 16f - rt.sizeDelta.x / 2f, center.y, 0);
            go.SetActive(true);
        }

        /// <summary>Left edge of the progress label that sits on the bar's row, left of the bar.</summary>
        private static float? ProgressLabelLeft(RectTransform panelRect, float rowY, float barLeft)
        {
            float? left = null;
            // Among qualifying texts, the one reaching furthest right wins; rightmost holds its
            // right edge.
            float rightmost = float.MinValue;
            foreach (Text candidate in panelRect.GetComponentsInChildren<Text>(true))
            {
                // Skips the toggle, the panel's known texts, empty texts, texts inside cards and
                // the detection tip.
                if (candidate == toggleText || candidate == panel.topTipText || candidate == panel.overallProgressText ||
                    candidate == panel.detailText || string.IsNullOrEmpty(candidate.text) ||
                    candidate.GetComponentInParent<UIAchievementEntry>() != null ||
                    candidate.transform.IsChildOf(panel.enableDetectionTip.transform)) continue;
                RectTransform t = candidate.rectTransform;
                Vector3 min = panelRect.InverseTransformPoint(t.TransformPoint(new Vector3(t.rect.xMin, t.rect.yMin, 0)));
                Vector3 max = panelRect.InverseTransformPoint(t.TransformPoint(new Vector3(t.rect.xMax, t.rect.yMax, 0)));
                // Keeps only texts whose vertical span, padded by 4 units, contains the bar's row.
                if (rowY < min.y - 4 || rowY > max.y + 4) continue;
                // The text must be centred left of the bar and end further right than any earlier
                // match.
                if ((min.x + max.x) / 2f >= barLeft || max.x <= rightmost) continue;
                // The box may be scaled; convert what preferredWidth says the text needs into panel units.
                float scale = (max.x - min.x) / Mathf.Max(t.rect.width, 1f);
                float unscaledWidth = Mathf.Min(candidate.preferredWidth * scale, max.x - min.x);
                // The text starts at the right edge minus its width when right-aligned, centred in
                // the box when centre-aligned, and at the left edge otherwise.
                switch (candidate.alignment)
                {
                    case TextAnchor.UpperRight: case TextAnchor.MiddleRight: case TextAnchor.LowerRight:
                        left = max.x - unscaledWidth;
                        break;
                    case TextAnchor.UpperCenter: case TextAnchor.MiddleCenter: case TextAnchor.LowerCenter:
                        left = (min.x + max.x - unscaledWidth) / 2f;
                        break;
                    default:
                        left = min.x;
                        break;
                }
                rightmost = max.x;
            }
            return left;
        }

        private static void UpdateToggleText()
        {
            // Storing the language id lets LateUpdate relabel the button only after a language
            // change.
            toggleLcid = CatAPI.Lang.Lcid;
            if (toggleText != null)
                toggleText.text = showMods ? (string)(CatAPI.Lang.En("Official Achievements").ZhCN("官方成就")) : (string)(CatAPI.Lang.En("Mod Achievements").ZhCN("MOD成就"));
        }

        private static void SetMode(bool mods)
        {
            showMods = mods;
            Vector2 scroll = panel.scrollViewConent.anchoredPosition;
            // The scroll resets to the top on every switch because the two views differ in height.
            panel.scrollViewConent.anchoredPosition = new Vector2(scroll.x, 0);

            if (mods)
            {
                Rebuild();
                Enforce();
            }
            else
            {
                // Hide the mod containers and let the game restore its own view.
                unlockedBox.gameObject.SetActive(false);
                progressBox.gameObject.SetActive(false);
                lockedBox.gameObject.SetActive(false);
                panel.SetLayout();
                panel.SetOverallProgress();
                // Re-runs the game's layout, its progress display and its private open handler, by
                // reflection, so its own containers and counts come back.
                AccessTools.Method(typeof(UIAchievementPanel), "_OnOpen").Invoke(panel, null);
            }
            UpdateToggleText();
        }

        // The game keeps re-enabling some panel objects (layout pass, _OnOpen, shortcut hide); hold them down.
        private static void Enforce()
        {
            panel.unlockedContainerRect.gameObject.SetActive(false);
            panel.inProgressContainerRect.gameObject.SetActive(false);
            panel.lockedContainerRect.gameObject.SetActive(false);
            panel.topTipText.gameObject.SetActive(false);
            panel.enableDetectionTip.SetActive(false);
            // An x of 0 leaves the width to the content's anchors; the height comes from Layout.
            panel.scrollViewConent.sizeDelta = new Vector2(0, contentHeight);

            // With no achievements the bar stays empty instead of dividing by zero. Example: 3 of
            // 12 unlocked gives a 0.25 fill and puts the marker a quarter of the way along the
            // bar.
            float progress = total == 0 ? 0 : (float)unlockedCount / total;
            panel.overallProgressImg.fillAmount = progress;
            panel.progressPointRect.anchoredPosition = new Vector2(panel.overallProgressImg.rectTransform.rect.width * progress, 0);
            panel.overallProgressText.text = unlockedCount + " / " + total;
        }

        private static void Rebuild()
        {
            // The stamps are taken first, so a change made during the rebuild moves Store.Version
            // past builtVersion and triggers another rebuild later.
            lastRebuildTime = Time.unscaledTime;
            builtVersion = Store.Version;
            builtLcid = CatAPI.Lang.Lcid;
            // Null entries are cards Unity has already destroyed.
            foreach (UIAchievementEntry old in entries) if (old != null) old._Destroy();
            entries.Clear();
            entriesById.Clear();
            List<Row> unlocked = new List<Row>(), inProgress = new List<Row>(), locked = new List<Row>();

            // Each mod's achievements are read under Store.Sync and copied into Row values, so the
            // cards below use only the copies.
            foreach (ModRecord mod in Store.SnapshotMods())
                lock (Store.Sync)
                {
                    string source = (string)(CatAPI.Lang.En("From: ").ZhCN("源自：")) + mod.Name;
                    if (!mod.Installed) source += (string)(CatAPI.Lang.En(" (not installed)").ZhCN("（未安装）"));
                    foreach (AchRecord a in mod.Achievements)
                    {
                        Row row = new Row
                        {
                            FullId = a.FullId,
                            Name = a.Name.ToString(), Description = a.Description.ToString(), Source = source,
                            Target = a.Target, Progress = a.Progress,
                            Unlocked = a.Unlocked, UnlockedUtcTicks = a.UnlockedUtcTicks,
                            IconRef = a.IconRef, IconPng = a.IconPng
                        };
                        // Unlocked comes first; in progress needs a target above 1 and some
                        // progress; everything else is locked. Example: target 5 with progress 2
                        // is in progress, and target 1 with progress 0 is locked.
                        if (row.Unlocked) unlocked.Add(row);
                        else if (row.Target > 1 && row.Progress > 0) inProgress.Add(row);
                        else locked.Add(row);
                    }
                }

            // Unlocked cards run from oldest unlock to newest; in-progress cards by completed
            // fraction, highest first, so 2/5 (0.4) comes before 1/10 (0.1). Locked cards keep the
            // store's order.
            unlocked.Sort(delegate (Row a, Row b) { return a.UnlockedUtcTicks.CompareTo(b.UnlockedUtcTicks); });
            inProgress.Sort(delegate (Row a, Row b) { return ((double)b.Progress / b.Target).CompareTo((double)a.Progress / a.Target); });

            total = unlocked.Count + inProgress.Count + locked.Count;
            unlockedCount = unlocked.Count;

            Fill(unlockedBox, unlocked);
            Fill(progressBox, inProgress);
            Fill(lockedBox, locked);
            Layout(unlocked.Count, inProgress.Count, locked.Count);
        }

        private static void Fill(RectTransform box, List<Row> rows)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                // Each card goes through the entry's create, init and open steps before Show
                // overwrites its contents.
                UIAchievementEntry card = UnityEngine.Object.Instantiate(panel.entryPrefab, box);
                card._Create();
                card._Init(null);
                card._Open();
                // Example: index 5 lands in column 1, row 1, at x = 270 + 8 = 278 and y = -(310 +
                // 41) = -351.
                card.selfRect.anchoredPosition = new Vector2(i % Columns * EntryWidth + EntryLeft, -(i / Columns * EntryHeight + EntryTop));
                Show(card, rows[i]);
                entries.Add(card);
                // The indexer, not Add, so a repeated FullId keeps the last card instead of
                // throwing.
                entriesById[rows[i].FullId] = card;
            }
        }

        /// <summary>
        /// Fill a game card with the achievement's own assets: its icon and wording, plus a source note.
        /// The source is appended, dimmed, below the description.
        /// </summary>
        private static void Show(UIAchievementEntry card, Row row)
        {
            card.icon.sprite = IconCache.Get(row.IconRef, row.IconPng);
            card.titleText.text = row.Name;
            card.descText.supportRichText = true;
            // Rich text is enabled for the colour tag; the tag's last two hex digits set the alpha
            // that dims the source line.
            card.descText.text = row.Description + "\n<color=#ffffff80>" + row.Source + "</color>";
            card.propertyTipRect.gameObject.SetActive(false);

            float alpha;   // entry fade: positive unlocked, negative (or zero) fades the entry out
            if (row.Unlocked)
            {
                // Each state has its own offsets for the icon, title and description, to make room
                // for the belt, progress bar or lock area it shows.
                card.iconRect.anchoredPosition = new Vector2(0, -35);
                card.titleRect.anchoredPosition = new Vector2(0, -130);
                card.descRect.anchoredPosition = new Vector2(0, -165);
                card.progressRect.gameObject.SetActive(false);
                card.lockedRect.gameObject.SetActive(false);
                card.unlockedBelt.gameObject.SetActive(true);
                card.unlockedBeltText.gameObject.SetActive(true);
                alpha = 1f;
            }
            else if (row.Target > 1 && row.Progress > 0)
            {
                card.iconRect.anchoredPosition = new Vector2(0, -28);
                card.titleRect.anchoredPosition = new Vector2(0, -108);
                card.descRect.anchoredPosition = new Vector2(0, -130);
                card.progressRect.gameObject.SetActive(true);
                card.lockedRect.gameObject.SetActive(false);
                card.unlockedBelt.gameObject.SetActive(false);
                card.unlockedBeltText.gameObject.SetActive(false);
                // The fraction sets both the bar fill and the marker's position along the bar's
                // width.
                card.progress = (double)row.Progress / row.Target;
                card.progressBar.fillAmount = (float)card.progress;
                card.progressPointRect.anchoredPosition = new Vector2(card.progressBar.rectTransform.rect.width * (float)card.progress, 0);
                card.progressText.text = row.Progress + " / " + row.Target;
                alpha = -1f;
            }
            else
            {
                card.iconRect.anchoredPosition = new Vector2(0, -35);
                card.titleRect.anchoredPosition = new Vector2(0, -116);
                card.descRect.anchoredPosition = new Vector2(0, -140);
                card.progressRect.gameObject.SetActive(false);
                card.lockedRect.gameObject.SetActive(true);
                card.unlockedBelt.gameObject.SetActive(false);
                card.unlockedBeltText.gameObject.SetActive(false);
                alpha = -1f;
            }

            // Unlocked cards are opaque; other cards drop to alpha 9/255 for the icon and 64/255
            // for the texts.
            float imgAlpha = alpha > 0 ? 1f : 9f / 255f, txtAlpha = alpha > 0 ? 1f : 64f / 255f;
            card.icon.color = WithAlpha(card.icon.color, imgAlpha);
            card.titleText.color = WithAlpha(card.titleText.color, txtAlpha);
            card.descText.color = WithAlpha(card.descText.color, txtAlpha);
        }

        private static Color WithAlpha(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        // --- The three groups, one under another, each its own left-aligned grid of four ---

        private static void Layout(int unlocked, int inProgress, int locked)
        {
            // Groups stack downward from 0 in the order unlocked, in progress, locked; y tracks
            // the next group's top edge.
            float y = 0;
            float height = 0;
            y = Place(unlockedBox, unlocked, y, ref height);
            y = Place(progressBox, inProgress, y, ref height);
            Place(lockedBox, locked, y, ref height);
            contentHeight = height;
        }

        /// <summary>Area from card 0 through one bottom margin below the last row; an empty group takes nothing.</summary>
        private static float Place(RectTransform box, int count, float y, ref float height)
        {
            // An empty group is collapsed and hidden, so it leaves no gap.
            if (count == 0)
            {
                box.sizeDelta = Vector2.zero;
                box.gameObject.SetActive(false);
                return y;
            }
            // A gap goes before a group only when another group has already been placed.
            if (height > 0) { y -= ContainerGap; height += ContainerGap; }
            // Example: 6 cards make 2 rows, giving 2 * 310 + 41 + 8 = 669 units.
            float areaHeight = Mathf.CeilToInt(count / (float)Columns) * EntryHeight + EntryTop + ContainerBottom;
            box.anchoredPosition = new Vector2(0, y);
            box.sizeDelta = new Vector2(0, areaHeight);
            box.gameObject.SetActive(true);
            height += areaHeight;
            return y - areaHeight;
        }

        /// <summary>Everything a card needs, detached from the registry before we look at it.</summary>
        private struct Row
        {
            public string FullId;
            public string Name, Description, Source;
            /// <summary>
            /// Stored as longs; grouping and sorting divide them as doubles.
            /// </summary>
            public long Target, Progress;
            public bool Unlocked;
            public long UnlockedUtcTicks;
            public string IconRef;
            public byte[] IconPng;
        }
    }
}

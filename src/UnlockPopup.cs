/*
 * Builds a copy of the game's achievement-earned card for a custom achievement and places it at
 * the top of the game's popup group, reaching members the game does not expose through reflection.
 * Show returns false without changing anything when the UI is not ready or a reflected member was
 * not found. The card carries a PopupClick component that opens the panel on that achievement when
 * left-clicked.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CustomAchievements
{
    internal static class UnlockPopup
    {
        /// <summary>
        /// Each lookup gives null if the member is missing; Show checks all four before using any.
        /// </summary>
        private static readonly FieldInfo cardsField = AccessTools.Field(typeof(UIVariousPopupGroup), "cards");
        private static readonly MethodInfo refreshLayout = AccessTools.Method(typeof(UIVariousPopupGroup), "RefreshCardsLayout");
        private static readonly FieldInfo iconField = AccessTools.Field(typeof(AchievementProto), "_iconSprite");
        private static readonly MethodInfo dataSetter = AccessTools.PropertySetter(typeof(ManualBehaviour), "data");

        /// <summary>
        /// Shows the game's own "achievement earned" popup card, with the custom icon.
        /// Returns false if the game's popup group is not ready.
        /// </summary>
        internal static bool Show(AchRecord rec)
        {
            UIRoot root = UIRoot.instance;
            if (root == null || root.uiGame == null)
            {
                return false;
            }
            UIVariousPopupGroup popup = root.uiGame.variousPopupGroup;
            if (popup == null || !popup.inited)
            {
                return false;
            }

            var cards = cardsField?.GetValue(popup) as List<UIVariousPopupCard>;
            if (cards == null || refreshLayout == null || iconField == null || dataSetter == null)
            {
                return false; // game update changed internals
            }

            // A new proto carries the text and icon into the card's _Init, with the icon set on
            // the private sprite field.
            AchievementProto proto = new AchievementProto();
            proto.name = rec.Name.ToString();
            proto.description = rec.Description.ToString();
            iconField.SetValue(proto, IconCache.Get(rec.IconRef, rec.IconPng));

            // Copy the game's own unlock card.
            UIVariousPopupCard card = UnityEngine.Object.Instantiate(
                popup.achievementCardPrefab, popup.achievementCardPrefab.rectTrans.parent);
            card._Create();
            card._Init(proto);
            card._Open();
            dataSetter.Invoke(card, new object[] { null });

            // Clicking it opens our panel on this achievement.
            card.gameObject.AddComponent<PopupClick>().FullId = rec.FullId;

            // Index 0 puts the card first, and the relayout, sibling move and scroll position of 1
            // bring it into view at the top.
            cards.Insert(0, card);
            refreshLayout.Invoke(popup, null);
            popup.transform.SetAsLastSibling();
            popup.scrollBox.verticalNormalizedPosition = 1f;
            return true;
        }
    }

    internal sealed class PopupClick : MonoBehaviour, IPointerUpHandler
    {
        internal string FullId;

        public void OnPointerUp(PointerEventData eventData)
        {
            // Drag releases and right or middle clicks are ignored.
            if (eventData != null && !eventData.dragging && eventData.button == PointerEventData.InputButton.Left)
            {
                PanelView.Reveal(FullId);
            }
        }
    }
}

// Stand-in for Unity's UI (namespaces UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems): the
// graphics, button, scroll view, events and pointer data that the plug-in touches. Nothing is drawn; a
// click is an Invoke of the button's event, or an OnPointerUp call on the handler.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = new Color(1, 1, 1, 1);
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Text : Graphic
    {
        public string text;
        public TextAnchor alignment;
        public bool supportRichText;

        /// <summary>A plain estimate: 7 units a character.</summary>
        public float preferredWidth => (text ?? "").Length * 7f;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public float fillAmount = 1f;
    }

    public class Button : MonoBehaviour
    {
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public class ButtonClickedEvent : UnityEvent { }
    }

    public class ScrollRect : MonoBehaviour
    {
        public float verticalNormalizedPosition;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private UnityAction calls;

        public void AddListener(UnityAction call) { calls += call; }

        public void Invoke() { calls?.Invoke(); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerUpHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }

        public bool dragging;
        public InputButton button;
    }
}

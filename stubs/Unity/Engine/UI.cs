// Part of the stand-in for the Unity engine: UI and TextMeshPro components holding their values, and pointer events.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class Sprite : Object
    {
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public class PointerEventData
    {
        public enum InputButton
        {
            Left,
            Right,
            Middle
        }

        public Vector2 position;
        public Vector2 delta;
        public InputButton button;
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// These fields are only stored, and this Graphic draws nothing, unlike Unity UI.
    /// </summary>
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public float fillAmount = 1f;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

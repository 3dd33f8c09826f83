// Stand-in for UnityEngine.UI (Text, Button), UnityEngine.Events (UnityAction, UnityEvent), Font, TextAnchor and TMPro's TMP_Text: components as data, click events that really call their listeners.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    /// <summary>A list of listeners that Invoke calls in order.</summary>
    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        /// <summary>Listeners added or removed during the call take effect next time.</summary>
        public void Invoke()
        {
            foreach (UnityAction call in _listeners.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine
{
    public enum TextAnchor
    {
        MiddleCenter = 4,
    }

    public sealed class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public Color color { get; set; } = new Color(0.196f, 0.196f, 0.196f, 1f);
        public TextAnchor alignment { get; set; }
    }

    /// <summary>Clicking is onClick.Invoke(); the host does that for the button it picks.</summary>
    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    /// <summary>TextMeshPro's text base.</summary>
    public abstract class TMP_Text : UnityEngine.MonoBehaviour
    {
        public virtual string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

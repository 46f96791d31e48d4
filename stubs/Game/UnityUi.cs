// Stand-ins for UnityEngine.UI.Image, TextMeshPro's label and the Input System's keyboard.
namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public RectTransform rectTransform => (RectTransform)transform;
        public Sprite sprite { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Left, Center }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TextMeshProUGUI : Behaviour
    {
        public RectTransform rectTransform => (RectTransform)transform;
        public string text { get; set; } = string.Empty;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public float fontSize { get; set; } = 36f;
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
    }
}

namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        private int pressedFrame = -1;

        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        /// <summary>Driving only: the key goes down in the next frame.</summary>
        public void Press() => pressedFrame = Time.frameCount + 1;
    }

    public class Keyboard
    {
        /// <summary>
        /// Never null here, unlike the Input System, where current is null while no keyboard is
        /// present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl f10Key { get; } = new KeyControl();
    }
}

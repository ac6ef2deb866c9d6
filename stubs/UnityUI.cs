// Stand-in for Unity's UI and TextMeshPro components: plain holders of the values the plug-in sets
// and reads. Nothing is drawn.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }
        public Navigation navigation { get; set; }
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
    }

    public struct Navigation
    {
        /// <summary>
        /// Only two modes, with Automatic as the zero value, so default(Navigation) is automatic;
        /// in Unity the zero value is None, and new Selectables start as Automatic through their
        /// own default.
        /// </summary>
        public enum Mode { Automatic, Explicit }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }

    public class Image : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class RectMask2D : MonoBehaviour { }

    public class Outline : MonoBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
        public bool useGraphicAlpha;
    }
}

namespace TMPro
{
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Truncate }
    public enum TextAlignmentOptions { Left, Center }
    public enum FontStyles { Normal, Bold }

    public sealed class TMP_FontAsset : Object { }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text = "";
        public bool richText = true, raycastTarget = true, enableAutoSizing;
        public Color color = Color.white;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public FontStyles fontStyle;
        public float fontSize = 36f, fontSizeMin, fontSizeMax, characterSpacing, wordSpacing;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }
}

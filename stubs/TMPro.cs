// Stand-in for TextMeshPro (TMPro), which can't be had here. Texts hold their values and draw
// nothing. TMP_InputField raises onValueChanged on a text change, has focus after
// ActivateInputField and raises onEndEdit when it loses focus.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Center, MidlineLeft, MidlineRight, BottomLeft }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : Object { }

    public static class ShaderUtilities
    {
        public static readonly int ID_GlowColor = Shader.PropertyToID("_GlowColor");
        public static readonly int ID_GlowOffset = Shader.PropertyToID("_GlowOffset");
        public static readonly int ID_GlowInner = Shader.PropertyToID("_GlowInner");
        public static readonly int ID_GlowOuter = Shader.PropertyToID("_GlowOuter");
        public static readonly int ID_GlowPower = Shader.PropertyToID("_GlowPower");
        public const string Keyword_Glow = "GLOW_ON";
    }

    public abstract class TMP_Text : Graphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        /// <summary>
        /// Does nothing in this stub, while TextMeshPro recomputes the mesh padding for the current
        /// material.
        /// </summary>
        public void UpdateMeshPadding() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string _text = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public bool isFocused { get; private set; }

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public Color caretColor { get; set; }
        public bool customCaretColor { get; set; }
        public int caretWidth { get; set; }
        public Color selectionColor { get; set; }
        public LineType lineType { get; set; }
        public bool richText { get; set; }
        public bool restoreOriginalTextOnEscape { get; set; }

        public string text
        {
            get => _text;
            set
            {
                if (SetTextWithoutNotifyChanged(value)) onValueChanged.Invoke(_text);
            }
        }

        public void SetTextWithoutNotify(string value) => SetTextWithoutNotifyChanged(value);

        private bool SetTextWithoutNotifyChanged(string value)
        {
            value = value ?? "";
            if (value == _text) return false;
            _text = value;
            if (textComponent != null) textComponent.text = value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
            return true;
        }

        public void ActivateInputField() => isFocused = true;

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(_text);
        }
    }
}

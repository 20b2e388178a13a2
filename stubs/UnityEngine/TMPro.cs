// Stand-in for the engine (Unity): TextMeshPro text.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center }
    public enum TextWrappingModes { NoWrap }
    public enum TextOverflowModes { Overflow }
    [System.Flags]
    public enum FontStyles { }

    public partial class TMP_FontAsset : ScriptableObject
    {
        // The characters the font can draw.
        public HashSet<char> characters = new HashSet<char>();

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            return characters.Contains(character);
        }
    }

    public partial class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public FontStyles fontStyle;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.Left;
        public bool richText = true;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;

        public void SetText(string sourceText)
        {
            text = sourceText ?? "";
        }

        public void SetText(char[] sourceText, int start, int length)
        {
            text = new string(sourceText, start, length);
        }

        // Nothing is laid out here: a plain measure of half the font size per character across the
        // longest line (tags left out when rich), and the font size per line down.
        public Vector2 GetPreferredValues()
        {
            string shown = richText ? System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
            string[] lines = shown.Split('\n');
            int longest = 0;
            foreach (string line in lines)
            {
                longest = System.Math.Max(longest, line.Length);
            }
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize);
        }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }
}

// Stand-in for the Unity engine (not Unity itself): sprite renderers and the TextMeshPro text
// component. Nothing is drawn; they hold what the scripts set.
using UnityEngine;

namespace UnityEngine
{
    public class SpriteRenderer : Component
    {
        public bool enabled = true;
        public int sortingOrder;
        public Color color = Color.white;
        public Sprite sprite;
    }
}

namespace TMPro
{
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TextMeshPro : Component
    {
        public int sortingOrder;
        public string text = "";
        public Color color = Color.white;
        public Color faceColor = Color.white;
        public FontStyles fontStyle;
        public float fontSize = 36;
        public void UpdateVertexData() { }
    }
}

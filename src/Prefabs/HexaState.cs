using UnityEngine;

namespace Prefabs
{
    /// <summary>The state of a cell; it decides the cell's colours and style.</summary>
    public enum HexaState
    {
        None = 0,
        Source,
        Target,
        Set,
        SetAndGrounded,
        SetAndUngrounded,
        Error,
        Conflict,
        Changing,
        Disabled,
        Free
    }

    public enum FieldType
    {
        PlayField,
        ChooseField
    }

    /// <summary>Colours and text style of a cell in one state.</summary>
    public class HexaTextAttr
    {
        public Color Bg1Color;
        public Color Bg2Color;
        public Color TextColor;
        public bool IsBold;
        public bool IsItalic;
        public bool IsUnderline;
        public bool IsStrikethrough;

        public HexaTextAttr(Color bg1Color, Color bg2Color, Color textColor, bool isBold = false, bool isItalic = false,
            bool isUnderline = false, bool isStrikethrough = false)
        {
            Bg1Color = bg1Color;
            Bg2Color = bg2Color;
            TextColor = textColor;
            IsBold = isBold;
            IsItalic = isItalic;
            IsUnderline = isUnderline;
            IsStrikethrough = isStrikethrough;
        }

        public static readonly HexaTextAttr defaultAttr = new HexaTextAttr(Color.gray, Color.white, Color.black);
    }

    /// <summary>An object that can remove itself from the scene.</summary>
    public interface Destroyable
    {
        void Destroy();
    }
}

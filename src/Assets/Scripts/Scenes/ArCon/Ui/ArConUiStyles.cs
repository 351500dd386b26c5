/*
 * Holds two fixed colour sets and picks one as the style in force. ArConUiTheme and the Apply
 * methods read that choice on every call, so controls built or restyled after a switch get the new
 * colours. ApplyFromGameSettings only sets Current, and ApplyAndRefresh only raises ThemeChanged,
 * so a switch needs both calls in that order for listening dialogs to recolour with the new
 * palette. Controls already built keep their old colours until something reapplies them.
 */
using System;
using Assets.Scripts.Conf;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon.Ui
{
    /// <summary>The colours of one UI style.</summary>
    public class ArConUiPalette
    {
        /// <summary>
        /// These are public fields on shared static instances, so changing a field of Dark or Light
        /// changes it for every user of that palette.
        /// </summary>
        public Color PanelBackground, PanelBackgroundSemiTransparent, ModalOverlay;
        public Color BodyText, BodyTextDim, TitleText, WarningText;
        public Color ButtonBackground, ButtonBackgroundPressed, ButtonBorder, ButtonText;
        public Color FieldBackground, FieldBorder;

        /// <summary>
        /// This is the palette in force until the settings select another.
        /// </summary>
        public static readonly ArConUiPalette Dark = new ArConUiPalette
        {
            PanelBackground = new Color(0.12f, 0.13f, 0.17f, 1f),
            PanelBackgroundSemiTransparent = new Color(0.12f, 0.13f, 0.17f, 0.8f),
            ModalOverlay = new Color(0f, 0f, 0f, 0.6f),
            BodyText = new Color(0.92f, 0.92f, 0.95f),
            BodyTextDim = new Color(0.6f, 0.62f, 0.68f),
            TitleText = Color.white,
            WarningText = new Color(1f, 0.75f, 0.35f),
            ButtonBackground = new Color(0.25f, 0.4f, 0.65f),
            ButtonBackgroundPressed = new Color(0.18f, 0.3f, 0.5f),
            ButtonBorder = new Color(0.45f, 0.6f, 0.85f),
            ButtonText = Color.white,
            FieldBackground = new Color(0.2f, 0.21f, 0.26f),
            FieldBorder = new Color(0.4f, 0.42f, 0.5f),
        };

        /// <summary>
        /// Selected only for the normalized code "light".
        /// </summary>
        public static readonly ArConUiPalette Light = new ArConUiPalette
        {
            PanelBackground = new Color(0.95f, 0.95f, 0.93f, 1f),
            PanelBackgroundSemiTransparent = new Color(0.95f, 0.95f, 0.93f, 0.8f),
            ModalOverlay = new Color(0f, 0f, 0f, 0.4f),
            BodyText = new Color(0.1f, 0.1f, 0.14f),
            BodyTextDim = new Color(0.45f, 0.45f, 0.5f),
            TitleText = Color.black,
            WarningText = new Color(0.75f, 0.35f, 0f),
            ButtonBackground = new Color(0.3f, 0.5f, 0.8f),
            ButtonBackgroundPressed = new Color(0.22f, 0.38f, 0.65f),
            ButtonBorder = new Color(0.2f, 0.35f, 0.6f),
            ButtonText = Color.white,
            FieldBackground = Color.white,
            FieldBorder = new Color(0.6f, 0.6f, 0.65f),
        };
    }

    /// <summary>The UI style in force, chosen by the settings' UI style code.</summary>
    public static class ArConUiStyleProvider
    {
        /// <summary>
        /// Starts as Dark, so controls built before ApplyFromGameSettings runs use the dark
        /// colours.
        /// </summary>
        public static ArConUiPalette Current { get; private set; } = ArConUiPalette.Dark;

        /// <summary>Raised when a style is applied, so open dialogs recolour themselves.</summary>
        public static event Action ThemeChanged;

        public static void ApplyFromGameSettings(GameSettings settings)
        {
            string code = GameSettings.NormalizeUiStyleCode(settings?.UiStyleCode);
            // Only an exact "light" after normalizing selects Light; any other code falls back to
            // Dark.
            Current = code == "light" ? ArConUiPalette.Light : ArConUiPalette.Dark;
        }

        public static void ApplyAndRefresh()
        {
            // Reads no settings; listeners see whatever Current was last set to, and with no
            // subscribers nothing happens.
            ThemeChanged?.Invoke();
        }
    }

    /// <summary>The current style's colours by name.</summary>
    public static class ArConUiTheme
    {
        /// <summary>
        /// Each property reads Current on every access, so a fresh read gets the new style, while a
        /// Color stored earlier keeps the old one.
        /// </summary>
        public static Color PanelBackground => ArConUiStyleProvider.Current.PanelBackground;
        public static Color PanelBackgroundSemiTransparent => ArConUiStyleProvider.Current.PanelBackgroundSemiTransparent;
        public static Color ModalOverlay => ArConUiStyleProvider.Current.ModalOverlay;
        public static Color BodyText => ArConUiStyleProvider.Current.BodyText;
        public static Color BodyTextDim => ArConUiStyleProvider.Current.BodyTextDim;
        public static Color ButtonBackground => ArConUiStyleProvider.Current.ButtonBackground;
        public static Color ButtonBackgroundPressed => ArConUiStyleProvider.Current.ButtonBackgroundPressed;
        public static Color ButtonBorder => ArConUiStyleProvider.Current.ButtonBorder;
        public static Color ButtonText => ArConUiStyleProvider.Current.ButtonText;
        public static Color FieldBackground => ArConUiStyleProvider.Current.FieldBackground;
    }

    /// <summary>Applies the current style to controls.</summary>
    public static class ArConUgUiStyles
    {
        public static void ApplyPanelBackground(Image image) => ApplySolidFill(image, ArConUiTheme.PanelBackground);

        public static void ApplySolidFill(Image image, Color color)
        {
            if (image == null)
                return;
            // Clearing the sprite makes the image a plain rectangle in the given colour; a null
            // image does nothing.
            image.sprite = null;
            image.color = color;
        }

        public static void ApplyTitleLabel(TMP_Text label)
        {
            if (label == null)
                return;
            label.color = ArConUiStyleProvider.Current.TitleText;
            label.fontStyle = FontStyles.Bold;
        }

        public static void ApplyBodyLabel(TMP_Text label)
        {
            if (label != null)
                label.color = ArConUiTheme.BodyText;
        }

        public static void ApplyWarningLabel(TMP_Text label)
        {
            if (label != null)
                label.color = ArConUiStyleProvider.Current.WarningText;
        }

        public static void SetWordWrapping(TMP_Text label, bool wrap)
        {
            if (label != null)
                label.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public static void ApplyDropdown(TMP_Dropdown dropdown)
        {
            if (dropdown == null)
                return;
            // A target graphic that is not an Image becomes null in the cast and is skipped; the
            // caption is coloured only if it is set.
            ApplySolidFill(dropdown.targetGraphic as Image, ArConUiTheme.FieldBackground);
            if (dropdown.captionText != null)
                dropdown.captionText.color = ArConUiTheme.BodyText;
        }

        public static void ApplyInputField(TMP_InputField field)
        {
            if (field == null)
                return;
            // As with dropdowns, a non-Image target graphic is skipped, and the text is coloured
            // only if a text component is set.
            ApplySolidFill(field.targetGraphic as Image, ArConUiTheme.FieldBackground);
            if (field.textComponent != null)
                field.textComponent.color = ArConUiTheme.BodyText;
        }
    }
}

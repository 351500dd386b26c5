using Assets.Scripts.Scenes.ArCon;
using UnityEngine;

namespace Assets.Scripts.Conf
{
    /// <summary>Field background colours by whose game is on the field.</summary>
    public static class FieldBackgroundConfig
    {
        /// <summary>The creator edits; a player plays a preset (own) game or a generated one.</summary>
        public static FieldSessionMode ResolveSessionMode(GameModeType gameMode, bool hasPresetGame)
        {
            if (gameMode == GameModeType.Hexcreator)
                return FieldSessionMode.Edit;
            return hasPresetGame ? FieldSessionMode.OwnPlay : FieldSessionMode.GeneratedPlay;
        }

        public static Color GetPlayFieldColor(FieldSessionMode mode)
        {
            switch (mode)
            {
                case FieldSessionMode.OwnPlay: return new Color(0.22f, 0.3f, 0.24f);
                case FieldSessionMode.CompetitionPlay: return new Color(0.32f, 0.22f, 0.22f);
                case FieldSessionMode.Edit: return new Color(0.3f, 0.26f, 0.18f);
                default: return new Color(0.2f, 0.24f, 0.32f);
            }
        }

        public static Color GetChoiceFieldColor(FieldSessionMode mode)
        {
            Color c = GetPlayFieldColor(mode);
            return new Color(c.r * 0.8f, c.g * 0.8f, c.b * 0.8f, 1f);
        }
    }

    /// <summary>The focus lens: a ring around the focused cell.</summary>
    public static class FocusLensGeometry
    {
        /// <summary>Radius of the ring's stroke centre in sprite units; 0.5 for a missing sprite.</summary>
        public const float DefaultRingStrokeRadius = 0.5f;

        public static void ShowForPlay(GameObject lens, Color color)
        {
            if (lens == null)
                return;
            SpriteRenderer sr = lens.GetComponent<SpriteRenderer>();
            if (sr != null)
            {
                sr.color = color;
                sr.sortingOrder = 200;
            }
            lens.SetActive(true);
        }

        public static void SetVisible(GameObject lens, bool visible)
        {
            if (lens != null)
                lens.SetActive(visible);
        }

        public static float ResolveRingStrokeRadius(Sprite sprite)
        {
            return DefaultRingStrokeRadius;
        }

        /// <summary>The lens scale that puts the ring around the enlarged cell.</summary>
        public static float ComputeFocusLensScale(float focusScaleFactor, Vector3 cellLocalScale, float ringStrokeRadius)
        {
            float cellSize = Mathf.Max(cellLocalScale.x, cellLocalScale.y) * focusScaleFactor;
            return ringStrokeRadius > 0f ? cellSize / (2f * ringStrokeRadius) : cellSize;
        }
    }
}

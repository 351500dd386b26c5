using Assets.Scripts.Conf;
using Prefabs;

namespace Assets.Scripts.Conf
{
    /// <summary>How the play field's settings turn a cell's state into what the player sees and may edit.</summary>
    public static class PlayFieldPresentation
    {
        /// <summary>Fixed cells, and play-field cells locked by the strict construction, are read-only.</summary>
        public static bool IsReadOnly(HexaState state, GameSettings gs, bool isPlayField, bool isStrictConstructionLocked)
        {
            if (state == HexaState.Source || state == HexaState.Target || state == HexaState.Disabled)
                return true;
            return isPlayField && isStrictConstructionLocked;
        }

        /// <summary>A locked play-field cell shows as Disabled when the settings highlight disabled cells.</summary>
        public static HexaState VisualStateForColors(HexaState state, GameSettings gs, bool isPlayField, bool isStrictConstructionLocked)
        {
            if (isPlayField && isStrictConstructionLocked && (gs == null || gs.HighlightDisabledCells))
                return HexaState.Disabled;
            return state;
        }

        /// <summary>The state of a filled cell no source reaches: an error in play-like mode under the error treatment.</summary>
        public static HexaState UngroundedFilledState(GameSettings gs, bool isPlayLike)
        {
            if (isPlayLike && gs != null && gs.BaselessCellTreatment == BaselessCellTreatment.ShowAsError)
                return HexaState.Error;
            return HexaState.SetAndUngrounded;
        }
    }
}

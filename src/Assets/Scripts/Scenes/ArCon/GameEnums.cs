namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Where the application is: outside a game, starting one, in one, or ending.</summary>
    public enum MainStateType
    {
        OuterGame = 0,
        NewGame,
        InGame,
        End
    }

    public enum GameModeType
    {
        Classic = 0,
        Hexcreator,
        Hexplayer,
        Tutorial
    }

    public enum UserEventType
    {
        NONE = 0,
        PLAY_FIELD_CLICKED,
        CHOICE_FIELD_CLICKED
    }

    public enum PlayArea
    {
        NONE = 0,
        PLAY_FIELD,
        CHOICE_FIELD
    }

    public enum GameEventType
    {
        VALUE_CHANGED = 0,
        STATE_CHANGED
    }

    /// <summary>Which sound a move makes.</summary>
    public enum MoveSoundOutcome
    {
        None = 0,
        GoodMove,
        UnconnectedMove,
        WrongMove,
        CellDeleted
    }
}

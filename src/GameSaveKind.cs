/// <summary>What a saved or shared game holds besides the task.</summary>
public enum GameSaveKind
{
    TaskOnly = 0,
    WithSolution,
    WithState
}

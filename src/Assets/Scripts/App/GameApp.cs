namespace Assets.Scripts.App
{
    public static class GameApp
    {
        /// <summary>Key of the choice-field layout: play or create, decimal or base-16 digits.</summary>
        public static string ChoiceFieldKey(bool isPlayLike, bool base16)
        {
            return (isPlayLike ? "play" : "create") + (base16 ? "16" : "10");
        }
    }
}

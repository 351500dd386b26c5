using UnityEngine;

/// <summary>
/// Загрузка AudioClip из Resources/Media.
/// </summary>
public static class GameAudioClipLoader
{
    private const string ResourcesClipPath = "Media/";
    private const string EditorMediaFolder = "Assets/Resources/Media/";

    /// <summary>
    /// Синхронно загружает клип; null, если клип не найден.
    /// </summary>
    public static AudioClip LoadClip(string fileName)
    {
        AudioClip clip = Resources.Load<AudioClip>(ResourcesClipPath + fileName);
        if (clip != null)
            return clip;

#if UNITY_EDITOR
        clip = UnityEditor.AssetDatabase.LoadAssetAtPath<AudioClip>(
            EditorMediaFolder + fileName + ".wav");
        if (clip != null)
            return clip;
#endif

        return null;
    }

}

using UnityEngine;

/// <summary>
/// Loads AudioClips from Resources/Media.
/// </summary>
public static class GameAudioClipLoader
{
    private const string ResourcesClipPath = "Media/";
    private const string EditorMediaFolder = "Assets/Resources/Media/";

    /// <summary>
    /// Loads a clip synchronously; null when the clip is not found.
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

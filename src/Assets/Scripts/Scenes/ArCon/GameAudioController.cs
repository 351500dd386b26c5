/*
 * Plays looping background music, one-shot move and click effects, and a victory fanfare on three
 * AudioSource components that it adds to its own GameObject. Each clip comes from its serialized
 * field or, when that is unset, from GameAudioClipLoader by file name. Init must supply the
 * dispatcher first, because game-mode music and every effect check require it. Volumes are stored
 * as clamped percentages. RefreshMusicState starts or stops the background track from the
 * dispatcher's mode, state and overlays. BeginTutorialMusic hands music to the tutorial until
 * EndTutorialMusic; during a non-looping fanfare the background is ducked, and Update restores it
 * when the fanfare ends.
 */
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Handles background music and gameplay sound effects for ArCon.
    /// </summary>
    public class GameAudioController : MonoBehaviour
    {
        /// <summary>
        /// Fraction of the music level kept under a tutorial fanfare; for example, 80% music gives
        /// 0.8 * 0.25 = 0.2.
        /// </summary>
        public const float TutorialFanfareDuckFactor = 0.25f;
        /// <summary>
        /// Used by VictoryFanfareDurationSeconds when there is no usable victory clip.
        /// </summary>
        public const float DefaultVictoryFanfareDurationSeconds = 7f;

        [SerializeField] private AudioClip backgroundMusic;
        [SerializeField] private AudioClip clickSound;
        [SerializeField] private AudioClip goodMoveSound;
        [SerializeField] private AudioClip cellDeletedSound;
        [SerializeField] private AudioClip unconnectedMoveSound;
        [SerializeField] private AudioClip victorySound;
        [SerializeField] private AudioClip wrongMoveSound;

        /// <summary>
        /// These three sources are created only by EnsureAudioSources, so they stay null until
        /// Init, a tutorial call or StopSfx runs it.
        /// </summary>
        private AudioSource musicSource;
        private AudioSource sfxSource;
        private AudioSource victorySource;
        private DispatcherScript disp;
        /// <summary>
        /// Both percentages are kept within 0..100 by ApplyVolumes and divided by 100 when applied
        /// to a source.
        /// </summary>
        private int musicVolumePercent = 100;
        private int sfxVolumePercent = 100;

        /// <summary>When music was stopped because it should not play, restart it from the beginning.</summary>
        private bool musicWasInterrupted;

        /// <summary>Tutorial controls the music — suppress play-mode background music.</summary>
        private bool tutorialOwnsMusic;
        /// <summary>
        /// While this is true, ApplyVolumes uses the ducked music level, so a volume change during
        /// a fanfare keeps the ducking.
        /// </summary>
        private bool tutorialMusicDucked;
        /// <summary>
        /// Set only for a non-looping fanfare, since a looping one never stops by itself; Update
        /// polls this to restore the background level.
        /// </summary>
        private bool waitingFanfareRestore;

        /// <summary>Fanfare length for tutorial step scheduling (real clip when available).</summary>
        public float VictoryFanfareDurationSeconds
        {
            get
            {
                // A clip of 0.1 s or less counts as unusable, so a zero-length clip reports 7 s
                // instead.
                if (victorySound != null && victorySound.length > 0.1f)
                    return victorySound.length;
                return DefaultVictoryFanfareDurationSeconds;
            }
        }

        public static float DuckedMusicVolume(int musicVolumePercent, float duckFactor = TutorialFanfareDuckFactor)
        {
            // For example, DuckedMusicVolume(150) clamps to 100 and returns 1.0 * 0.25 = 0.25; a
            // duckFactor of 2 is clamped to 1.
            return Mathf.Clamp(musicVolumePercent, 0, 100) / 100f * Mathf.Clamp01(duckFactor);
        }

        public static float FullMusicVolume(int musicVolumePercent)
        {
            return Mathf.Clamp(musicVolumePercent, 0, 100) / 100f;
        }

        private void Awake()
        {
            // Loading here lets VictoryFanfareDurationSeconds report the real clip length even
            // before Init runs.
            EnsureClipsLoaded();
        }

        public void Init(DispatcherScript dispatcher)
        {
            disp = dispatcher;
            // Calling this again reloads only clips still null, for instance ones cleared by
            // SetClips.
            EnsureClipsLoaded();
            EnsureAudioSources();

            // Without game settings, both volumes stay at their 100% defaults.
            if (disp?.MyUserConf?.MyGameSettings != null)
            {
                ApplyVolumes(
                    disp.MyUserConf.MyGameSettings.BackgroundMusicVolumePercent,
                    disp.MyUserConf.MyGameSettings.SoundEffectsVolumePercent);
            }
        }

        private void EnsureClipsLoaded()
        {
            backgroundMusic = ResolveClip(backgroundMusic, "background");
            clickSound = ResolveClip(clickSound, "click");
            goodMoveSound = ResolveClip(goodMoveSound, "good_move");
            cellDeletedSound = ResolveClip(cellDeletedSound, "cell_deleted");
            unconnectedMoveSound = ResolveClip(unconnectedMoveSound, "unconnected_move");
            victorySound = ResolveClip(victorySound, "victory");
            wrongMoveSound = ResolveClip(wrongMoveSound, "wrong_move");
        }

        /// <summary>
        /// A clip that is already set always wins; if the loader returns null, that sound stays
        /// silent because every play path skips null clips.
        /// </summary>
        private static AudioClip ResolveClip(AudioClip current, string fileName)
        {
            if (current != null)
                return current;
            return GameAudioClipLoader.LoadClip(fileName);
        }

        public void ApplyVolumes(int musicPercent, int sfxPercent)
        {
            musicVolumePercent = Mathf.Clamp(musicPercent, 0, 100);
            sfxVolumePercent = Mathf.Clamp(sfxPercent, 0, 100);

            if (musicSource != null && !tutorialMusicDucked)
                musicSource.volume = musicVolumePercent / 100f;
            else if (musicSource != null && tutorialMusicDucked)
                musicSource.volume = DuckedMusicVolume(musicVolumePercent);
            // The fanfare follows the music volume, not the effects volume.
            if (victorySource != null)
                victorySource.volume = musicVolumePercent / 100f;

            // Lets a change to or from 0% music stop or start the background track immediately.
            RefreshMusicState();
        }

        public void RefreshMusicState()
        {
            // The tutorial decides music on its own, so game state must not override it here.
            if (tutorialOwnsMusic)
                return;
            if (musicSource == null || backgroundMusic == null || disp == null)
                return;

            bool shouldPlay = ShouldPlayBackgroundMusic();

            if (!shouldPlay || musicVolumePercent <= 0)
            {
                if (musicSource.isPlaying)
                {
                    musicSource.Stop();
                    // The restart flag is set only for a stop caused by game state; a stop caused
                    // only by 0% volume does not set it.
                    if (!shouldPlay && musicVolumePercent > 0)
                        musicWasInterrupted = true;
                }
                return;
            }

            if (!musicSource.isPlaying)
            {
                if (musicWasInterrupted)
                {
                    // Rewinds to the start, so a track stopped by game state replays from the
                    // beginning.
                    musicSource.time = 0f;
                    musicWasInterrupted = false;
                }

                // The clip and loop are reassigned because BeginTutorialMusic may have left a
                // different loop setting on this source.
                musicSource.clip = backgroundMusic;
                musicSource.loop = true;
                musicSource.volume = musicVolumePercent / 100f;
                musicSource.Play();
            }
        }

        // --- Tutorial audio (background / FANFARE) ---

        public void BeginTutorialMusic(string kind, bool cyclic)
        {
            // May run before Init, so the clips and sources are created here too.
            EnsureClipsLoaded();
            EnsureAudioSources();
            // Set even when muted, so RefreshMusicState stays suppressed until EndTutorialMusic.
            tutorialOwnsMusic = true;

            if (musicVolumePercent <= 0)
                return;

            // The kind is compared case-insensitively, and any kind other than FANFARE is treated
            // as background music.
            if (string.Equals(kind, "FANFARE", System.StringComparison.OrdinalIgnoreCase))
            {
                // The ducking flag is set even if no victory clip exists.
                DuckBackgroundForFanfare();
                if (victorySound == null)
                    return;

                // Stopping first makes a repeated fanfare restart from the beginning.
                victorySource.Stop();
                victorySource.clip = victorySound;
                victorySource.loop = cyclic;
                victorySource.volume = FullMusicVolume(musicVolumePercent);
                victorySource.Play();
                waitingFanfareRestore = !cyclic;
                return;
            }

            // A background request cancels any pending restore and ducking and stops the fanfare.
            waitingFanfareRestore = false;
            tutorialMusicDucked = false;
            if (victorySource != null && victorySource.isPlaying)
                victorySource.Stop();

            if (backgroundMusic == null)
                return;

            // If the background track is already playing, only loop and volume change, so it
            // continues without restarting.
            bool alreadyOnBg = musicSource.isPlaying && musicSource.clip == backgroundMusic;
            musicSource.clip = backgroundMusic;
            musicSource.loop = cyclic;
            musicSource.volume = FullMusicVolume(musicVolumePercent);
            if (!alreadyOnBg)
                musicSource.Play();
        }

        public void EndTutorialMusic()
        {
            EnsureAudioSources();
            // Both sources are stopped and the flags cleared, so RefreshMusicState then starts
            // background music fresh from game state.
            StopAllTutorialAudio();
            tutorialOwnsMusic = false;
            tutorialMusicDucked = false;
            waitingFanfareRestore = false;
            musicWasInterrupted = false;
            RefreshMusicState();
        }

        private void DuckBackgroundForFanfare()
        {
            if (musicSource == null)
                return;
            tutorialMusicDucked = true;
            // Only a playing source is adjusted now; the flag makes later ApplyVolumes calls keep
            // the ducked level.
            if (musicSource.isPlaying)
                musicSource.volume = DuckedMusicVolume(musicVolumePercent);
        }

        private void RestoreBackgroundAfterFanfare()
        {
            if (musicSource == null)
                return;
            tutorialMusicDucked = false;
            waitingFanfareRestore = false;
            if (musicSource.isPlaying)
                musicSource.volume = FullMusicVolume(musicVolumePercent);
        }

        private void Update()
        {
            // Runs every frame but acts only while the tutorial owns music and a one-shot fanfare
            // awaits its restore.
            if (!tutorialOwnsMusic || !waitingFanfareRestore)
                return;
            // Waits until the fanfare has finished playing.
            if (victorySource == null || victorySource.isPlaying)
                return;
            RestoreBackgroundAfterFanfare();
        }

        private void StopAllTutorialAudio()
        {
            if (musicSource != null)
                musicSource.Stop();
            if (victorySource != null)
                victorySource.Stop();
        }

        public bool ShouldPlayBackgroundMusic()
        {
            if (disp == null)
                return false;

            // Every condition must hold: play-like mode, InGame state, an active game controller
            // object and no blocking overlay.
            return disp.IsPlayLikeMode
                   && disp.MainState == MainStateType.InGame
                   && disp.GameControllerGO != null
                   && disp.GameControllerGO.activeSelf
                   && !disp.IsBlockingOverlayForAudio();
        }

        public void PlayClick()
        {
            if (!CanPlaySfx())
                return;
            PlaySfx(clickSound);
        }

        public void PlayVictory()
        {
            // The victory sound is gated by the music volume, not the effects volume.
            if (!CanPlayVictory() || victorySound == null)
                return;

            // Makes sure victorySource exists before use.
            EnsureAudioSources();
            victorySource.Stop();
            victorySource.clip = victorySound;
            victorySource.volume = musicVolumePercent / 100f;
            victorySource.loop = false;
            victorySource.Play();
        }

        /// <summary>
        /// Stops the effects and the fanfare but leaves background music untouched.
        /// </summary>
        public void StopSfx()
        {
            EnsureAudioSources();
            if (sfxSource != null)
                sfxSource.Stop();
            if (victorySource != null)
                victorySource.Stop();
        }

        public void OnMoveOutcome(MoveSoundOutcome outcome)
        {
            if (!CanPlaySfx())
                return;

            // Unknown outcomes map to null, which PlaySfx ignores silently.
            AudioClip clip = outcome switch
            {
                MoveSoundOutcome.CellDeleted => cellDeletedSound,
                MoveSoundOutcome.WrongMove => wrongMoveSound,
                MoveSoundOutcome.UnconnectedMove => unconnectedMoveSound,
                MoveSoundOutcome.GoodMove => goodMoveSound,
                _ => null
            };

            PlaySfx(clip);
        }

        private bool CanPlaySfx()
        {
            // Effects need the dispatcher and play-like mode but not the InGame state.
            return disp != null && disp.IsPlayLikeMode && sfxVolumePercent > 0;
        }

        private bool CanPlayVictory()
        {
            return disp != null && disp.IsPlayLikeMode && musicVolumePercent > 0;
        }

        private void PlaySfx(AudioClip clip)
        {
            // sfxSource is null until EnsureAudioSources has run, so this guards calls made before
            // Init.
            if (clip == null || sfxSource == null || sfxVolumePercent <= 0)
                return;

            // PlayOneShot lets overlapping effects mix on one source; for example, 60% effects
            // volume gives a scale of 0.6.
            sfxSource.PlayOneShot(clip, sfxVolumePercent / 100f);
        }

        /// <summary>
        /// Each source is added only once, while the 2D settings are reapplied on every call.
        /// </summary>
        private void EnsureAudioSources()
        {
            if (musicSource == null)
            {
                musicSource = gameObject.AddComponent<AudioSource>();
                musicSource.playOnAwake = false;
                musicSource.loop = true;
            }

            if (sfxSource == null)
            {
                sfxSource = gameObject.AddComponent<AudioSource>();
                sfxSource.playOnAwake = false;
                sfxSource.loop = false;
            }

            if (victorySource == null)
            {
                victorySource = gameObject.AddComponent<AudioSource>();
                victorySource.playOnAwake = false;
                victorySource.loop = false;
            }

            Configure2DOutput(musicSource);
            Configure2DOutput(sfxSource);
            Configure2DOutput(victorySource);
        }

        private static void Configure2DOutput(AudioSource source)
        {
            // UI audio must be identical left/right.
            source.spatialBlend = 0f;
            // Doppler and reverb-zone mixing are turned off, so the listener's movement or
            // surroundings do not alter the sound.
            source.dopplerLevel = 0f;
            source.reverbZoneMix = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1f;
            source.maxDistance = 500f;
        }

        /// <summary>
        /// Replaces all seven clips, even with null; a null clip is reloaded the next time Init or
        /// BeginTutorialMusic runs EnsureClipsLoaded.
        /// </summary>
        public void SetClips(
            AudioClip background,
            AudioClip click,
            AudioClip goodMove,
            AudioClip cellDeleted,
            AudioClip unconnectedMove,
            AudioClip victory,
            AudioClip wrongMove)
        {
            backgroundMusic = background;
            clickSound = click;
            goodMoveSound = goodMove;
            cellDeletedSound = cellDeleted;
            unconnectedMoveSound = unconnectedMove;
            victorySound = victory;
            wrongMoveSound = wrongMove;
        }
    }
}

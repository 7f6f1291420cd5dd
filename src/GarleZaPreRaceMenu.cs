/*
 * Holds a race scene in a frozen pre-race state behind a menu, then releases it when Start is
 * pressed. Awake calls PrepareRace, which records and then switches off the listed objects and
 * components and every AudioSource except the menu music, shows the track camera and sets the time
 * scale to zero. Start wires the buttons and launches a real-time scanner that silences any audio
 * sources that appear later. StartRace runs a coroutine that turns on the player camera and can
 * wait on a StartFlagAnimation, whose full-cover callback hides the menu. CompleteRaceStart then
 * puts back every recorded state and resumes time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class GarleZaPreRaceMenu : MonoBehaviour
{
    [Header("MENU")]
    public GameObject menuRoot;
    public CanvasGroup menuCanvasGroup;

    [Header("PRE-RACE MENU CANVAS")]
    [Tooltip("The Canvas containing the entire pre-race menu.")]
    public Canvas preRaceMenuCanvas;

    [Header("BUTTONS")]
    public Button startButton;
    public Button settingsButton;
    public Button exitButton;

    [Header("RACE HUD")]
    [Tooltip("The Canvas containing your in-race HUD. It will be hidden before the race and shown when the race starts.")]
    public Canvas raceHUDCanvas;

    [Header("CAMERAS")]
    [Tooltip("Camera used to show the track before the race starts.")]
    public Camera trackCamera;

    [Tooltip("Your normal player/gameplay camera.")]
    public Camera playerCamera;

    [Header("GAMEPLAY OBJECTS TO LOCK")]
    public System.Collections.Generic.List<GameObject> gameplayObjects = new System.Collections.Generic.List<GameObject>();

    [Header("GAMEPLAY COMPONENTS TO LOCK")]
    public System.Collections.Generic.List<Behaviour> gameplayComponents = new System.Collections.Generic.List<Behaviour>();

    [Header("MENU MUSIC SETTINGS")]
    public bool loopMenuMusic = true;
    public bool stopMenuMusicOnStart = true;

    [Header("MENU MUSIC")]
    public AudioSource menuMusic;

    [Header("RACE SETTINGS")]
    public bool freezeTime = true;

    [Header("START FLAG")]
    [Tooltip("Wave a black-and-white checkered flag at the player grid before releasing the race.")]
    public bool playStartFlagAnimation = true;
    /// <summary>
    /// Passed to StartFlagAnimation.Play, which still raises anything under 0.5 seconds to 0.5 and
    /// uses its own sweepDuration when this is zero or less.
    /// </summary>
    [Min(0.5f), Tooltip("How long the checkered flag waves before the race countdown is released.")]
    public float startFlagWaveDuration = 2.2f;

    [Header("AUDIO LOCK")]
    [Tooltip("Automatically locks every AudioSource except the menu music.")]
    public bool lockAllRaceAudio = true;

    /// <summary>
    /// Read once when the scanner coroutine creates its wait object, so changing it in play does
    /// not alter a scanner that is already running.
    /// </summary>
    [Tooltip("How often newly-created AudioSources are detected.")]
    [Min(0.05f)]
    public float audioScanInterval = 0.25f;

    /// <summary>
    /// Set the moment Start is pressed, before the flag plays, so it blocks a second StartRace and
    /// also ends the audio scanner loop.
    /// </summary>
    bool raceStarted;
    /// <summary>
    /// True once saved audio has been restored, either by UnlockRaceAudio or at race release; it
    /// also ends the scanner loop.
    /// </summary>
    bool raceAudioUnlocked;

    /// <summary>
    /// Originals captured by PrepareRace before it forces things off; only the first capture per
    /// key is kept, so a repeated PrepareRace cannot replace the real original with the forced-off
    /// state.
    /// </summary>
    Dictionary<GameObject, bool> originalObjectStates =
        new Dictionary<GameObject, bool>();

    Dictionary<Behaviour, bool> originalComponentStates =
        new Dictionary<Behaviour, bool>();

    /// <summary>
    /// Saved settings for each silenced source; emptied by RestoreAllRaceAudio, so each source is
    /// restored at most once per lock.
    /// </summary>
    Dictionary<AudioSource, AudioState> originalAudioStates =
        new Dictionary<AudioSource, AudioState>();

    Coroutine audioScannerCoroutine;
    Coroutine startRaceCoroutine;
    StartFlagAnimation startFlagAnimation;
    /// <summary>
    /// Filled lazily by GetPreRaceCanvasGroup and reused by the hide and disable steps.
    /// </summary>
    CanvasGroup preRaceCanvasGroup;

    void Awake()
    {
        // Clearing first means PrepareRace records originals into empty dictionaries and the race
        // flags start false.
        ResetInternalState();
        PrepareRace();
    }

    void ResetInternalState()
    {
        raceStarted = false;
        raceAudioUnlocked = false;

        originalObjectStates.Clear();
        originalComponentStates.Clear();
        originalAudioStates.Clear();

        if (audioScannerCoroutine != null)
        {
            StopCoroutine(audioScannerCoroutine);
            audioScannerCoroutine = null;
        }
    }

    void Start()
    {
        // Connect Start button
        if (startButton != null)
        {
            // Removing before adding means this wiring never registers the same handler twice on
            // the button.
            startButton.onClick.RemoveListener(StartRace);
            startButton.onClick.AddListener(StartRace);
        }

        // Connect Settings button
        if (settingsButton != null)
        {
            settingsButton.onClick.RemoveListener(OpenSettings);
            settingsButton.onClick.AddListener(OpenSettings);
        }

        // Connect Exit button
        if (exitButton != null)
        {
            exitButton.onClick.RemoveListener(ExitRace);
            exitButton.onClick.AddListener(ExitRace);
        }

        // Music starts here, after Awake has already locked audio; LockAllRaceAudio skips
        // menuMusic, so it is never stopped by that lock.
        StartMenuMusic();

        if (lockAllRaceAudio)
        {
            // Needed because LockAllRaceAudio only sees sources that exist during Awake; anything
            // spawned later would otherwise play under the menu.
            audioScannerCoroutine = StartCoroutine(AudioScanner());
        }
    }

    /// <summary>
    /// Each step checks its reference first, so any Inspector slot may be left unassigned.
    /// </summary>
    void PrepareRace()
    {
        raceStarted = false;
        raceAudioUnlocked = false;

        // Show pre-race UI
        if (preRaceMenuCanvas != null)
        {
            preRaceMenuCanvas.gameObject.SetActive(true);
        }

        // Hide race HUD
        if (raceHUDCanvas != null)
        {
            raceHUDCanvas.gameObject.SetActive(false);
        }

        // Switch to track camera
        if (trackCamera != null)
        {
            trackCamera.gameObject.SetActive(true);
            trackCamera.enabled = true;
        }

        // Disable gameplay camera
        if (playerCamera != null)
        {
            // Only the Camera component is turned off; its GameObject stays active, and
            // PrepareGridCameraForFlag turns the component back on later.
            playerCamera.enabled = false;
        }

        // Lock gameplay objects
        foreach (GameObject obj in gameplayObjects)
        {
            if (obj == null)
            {
                continue;
            }

            if (!originalObjectStates.ContainsKey(obj))
            {
                // activeSelf is stored rather than activeInHierarchy, so SetActive later restores
                // the object's own flag even if a parent was inactive.
                originalObjectStates.Add(obj, obj.activeSelf);
            }

            obj.SetActive(false);
        }

        // Lock gameplay scripts/components
        foreach (Behaviour comp in gameplayComponents)
        {
            if (comp == null)
            {
                continue;
            }

            if (!originalComponentStates.ContainsKey(comp))
            {
                originalComponentStates.Add(comp, comp.enabled);
            }

            comp.enabled = false;
        }

        // Freeze time
        if (freezeTime)
        {
            // With the time scale at zero, scaled time stops, so the menu's coroutines rely on
            // realtime waits and unscaled delta time to keep running.
            Time.timeScale = 0f;
        }

        if (lockAllRaceAudio)
        {
            LockAllRaceAudio();
        }

        // Show menu
        if (menuRoot != null)
        {
            menuRoot.SetActive(true);
        }

        if (menuCanvasGroup != null)
        {
            menuCanvasGroup.alpha = 1f;
            menuCanvasGroup.interactable = true;
            menuCanvasGroup.blocksRaycasts = true;
        }
    }

    void StartMenuMusic()
    {
        if (menuMusic == null)
        {
            return;
        }

        menuMusic.loop = loopMenuMusic;
        // ignoreListenerPause keeps the music audible even while AudioListener.pause is set.
        menuMusic.ignoreListenerPause = true;

        if (!menuMusic.isPlaying)
        {
            menuMusic.Play();
        }
    }

    void LockAllRaceAudio()
    {
        // The true argument includes sources on inactive objects, so sources on the objects
        // switched off above are also captured and restored later.
        AudioSource[] sources =
            FindObjectsOfType<AudioSource>(true);

        foreach (AudioSource source in sources)
        {
            if (source == null || source == menuMusic)
            {
                continue;
            }

            SaveAndDisableAudioSource(source);
        }
    }

    void SaveAndDisableAudioSource(AudioSource source)
    {
        if (source == null)
        {
            return;
        }

        // Only the first save counts: a source already recorded is stopped and disabled again, but
        // its saved settings stay those from before any locking.
        if (!originalAudioStates.ContainsKey(source))
        {
            AudioState state = new AudioState();

            state.enabled = source.enabled;
            state.isPlaying = source.isPlaying;
            state.loop = source.loop;
            state.playOnAwake = source.playOnAwake;
            state.volume = source.volume;
            state.pitch = source.pitch;
            state.mute = source.mute;

            // When there is no clip, the saved time is zero.
            if (source.clip != null)
            {
                state.time = source.time;
            }
            else
            {
                state.time = 0f;
            }

            originalAudioStates.Add(source, state);
        }

        source.Stop();
        source.enabled = false;
    }

    IEnumerator AudioScanner()
    {
        // A realtime wait is required because Time.timeScale is zero during the menu; a scaled
        // WaitForSeconds would never finish.
        WaitForSecondsRealtime wait =
            new WaitForSecondsRealtime(audioScanInterval);

        // The loop ends on its next pass after the race starts or audio is unlocked, even if
        // StopAudioScanner is never called.
        while (!raceAudioUnlocked && !raceStarted)
        {
            AudioSource[] sources =
                FindObjectsOfType<AudioSource>(true);

            foreach (AudioSource source in sources)
            {
                if (source == null || source == menuMusic)
                {
                    continue;
                }

                // Sources already recorded are skipped, so each pass only silences newly found
                // ones.
                if (!originalAudioStates.ContainsKey(source))
                {
                    SaveAndDisableAudioSource(source);
                }
            }

            yield return wait;
        }
    }

    public void StartRace()
    {
        if (raceStarted)
        {
            return;
        }

        // Set before the coroutine starts, so repeated clicks during the flag sweep return early.
        raceStarted = true;

        if (startButton != null)
        {
            startButton.interactable = false;
        }

        startRaceCoroutine = StartCoroutine(StartRaceAfterFlag());
    }

    IEnumerator StartRaceAfterFlag()
    {
        // Pressing Start stops the menu music immediately so the player
        // receives clear audible feedback.
        if (menuMusic != null && stopMenuMusicOnStart)
        {
            menuMusic.Stop();
        }

        // The scanner is stopped before any audio is restored, so it cannot silence sources again
        // after CompleteRaceStart turns them back on.
        StopAudioScanner();
        DisablePreRaceMenuInteraction();
        // The player camera is turned on before the flag, so the live grid shows around and behind
        // the sweep instead of the track view.
        PrepareGridCameraForFlag();

        // Captured by the callback below, which runs inside the flag coroutine on the frame the
        // flag first covers the screen.
        bool menuHiddenByFlag = false;

        if (playStartFlagAnimation)
        {
            if (startFlagAnimation == null)
            {
                startFlagAnimation = GetComponent<StartFlagAnimation>();
            }

            if (startFlagAnimation == null)
            {
                startFlagAnimation = gameObject.AddComponent<StartFlagAnimation>();
            }

            if (playerCamera != null)
            {
                // Yielding on the nested coroutine waits here until the flag finishes its sweep;
                // the menu is hidden only while the flag fully covers the view, so the swap is
                // never seen.
                yield return StartCoroutine(startFlagAnimation.Play(
                    playerCamera,
                    startFlagWaveDuration,
                    delegate ()
                    {
                        // Once the flag covers the whole grid view, the menu
                        // is hidden behind it.
                        HidePreRaceMenuForFlag();
                        menuHiddenByFlag = true;
                    }));
            }
        }

        // Covers every case where the callback never ran: the animation is off, there is no player
        // camera, or the flag was not built.
        if (!menuHiddenByFlag)
        {
            HidePreRaceMenuForFlag();
        }

        startRaceCoroutine = null;
        CompleteRaceStart();
    }

    /// <summary>
    /// Hides the menu group and the whole pre-race canvas through CanvasGroups rather than
    /// deactivating them; a second call only sets the same values again.
    /// </summary>
    void HidePreRaceMenuForFlag()
    {
        if (menuCanvasGroup != null)
        {
            menuCanvasGroup.alpha = 0f;
            menuCanvasGroup.interactable = false;
            menuCanvasGroup.blocksRaycasts = false;
        }

        if (preRaceMenuCanvas != null)
        {
            preRaceCanvasGroup = GetPreRaceCanvasGroup();
            preRaceCanvasGroup.alpha = 0f;
            preRaceCanvasGroup.interactable = false;
            preRaceCanvasGroup.blocksRaycasts = false;
        }
    }

    /// <summary>
    /// Called as soon as Start is pressed, so the buttons stop responding while the menu is still
    /// visible behind the flag.
    /// </summary>
    void DisablePreRaceMenuInteraction()
    {
        if (menuCanvasGroup != null)
        {
            menuCanvasGroup.interactable = false;
            menuCanvasGroup.blocksRaycasts = false;
        }

        if (preRaceMenuCanvas != null)
        {
            preRaceCanvasGroup = GetPreRaceCanvasGroup();
            preRaceCanvasGroup.interactable = false;
            preRaceCanvasGroup.blocksRaycasts = false;
        }
    }

    /// <summary>
    /// Returns null only when no pre-race canvas is assigned, and both callers check for that
    /// first.
    /// </summary>
    CanvasGroup GetPreRaceCanvasGroup()
    {
        // Use the canvas's own CanvasGroup when available, otherwise add a
        // component dynamically for hide/show.
        if (preRaceCanvasGroup == null && preRaceMenuCanvas != null)
        {
            preRaceCanvasGroup = preRaceMenuCanvas.GetComponent<CanvasGroup>();

            if (preRaceCanvasGroup == null)
            {
                preRaceCanvasGroup = preRaceMenuCanvas.gameObject.AddComponent<CanvasGroup>();
            }
        }

        return preRaceCanvasGroup;
    }

    void PrepareGridCameraForFlag()
    {
        // Keep the scene visible behind the sweeping flag, with the grid camera
        // already active before the checkered flag covers the screen.
        if (playerCamera != null)
        {
            // Activating the top of the camera's hierarchy lets the camera render even if that
            // root is a gameplay object PrepareRace switched off; the root becomes active before
            // CompleteRaceStart restores saved states.
            Transform playerRoot = playerCamera.transform.root;

            if (playerRoot != null)
            {
                playerRoot.gameObject.SetActive(true);
            }

            playerCamera.gameObject.SetActive(true);
            playerCamera.enabled = true;
        }

        if (trackCamera != null)
        {
            trackCamera.enabled = false;
        }
    }

    /// <summary>
    /// Runs once, after the flag. It restores audio, then objects, components, cameras, HUD and
    /// time, and finally removes the menu.
    /// </summary>
    void CompleteRaceStart()
    {
        if (lockAllRaceAudio)
        {
            RestoreAllRaceAudio();
            // Set only after restoring; when audio locking is off nothing was saved and the flag
            // stays false.
            raceAudioUnlocked = true;
        }

        // Restore gameplay objects
        foreach (KeyValuePair<GameObject, bool> entry in originalObjectStates)
        {
            if (entry.Key != null)
            {
                // An object that was already inactive before the menu stays inactive.
                entry.Key.SetActive(entry.Value);
            }
        }

        // Restore gameplay scripts/components
        foreach (KeyValuePair<Behaviour, bool> entry in originalComponentStates)
        {
            if (entry.Key != null)
            {
                entry.Key.enabled = entry.Value;
            }
        }

        // Switch back to gameplay camera
        if (trackCamera != null)
        {
            trackCamera.enabled = false;
        }

        if (playerCamera != null)
        {
            playerCamera.gameObject.SetActive(true);
            playerCamera.enabled = true;
        }

        // Show race HUD
        if (raceHUDCanvas != null)
        {
            raceHUDCanvas.gameObject.SetActive(true);
        }

        // Resume game
        if (freezeTime)
        {
            // Reset to 1 rather than to any value the scale had before PrepareRace.
            Time.timeScale = 1f;
        }

        // Clears the CanvasGroups again before menuRoot itself is deactivated.
        HidePreRaceMenuForFlag();

        if (menuRoot != null)
        {
            menuRoot.SetActive(false);
        }

        Debug.Log("GarleZa: Checkered flag waved. Race start released.");
    }

    void StopAudioScanner()
    {
        if (audioScannerCoroutine == null)
        {
            return;
        }

        StopCoroutine(audioScannerCoroutine);
        audioScannerCoroutine = null;
    }

    /// <summary>
    /// Can be called from outside to restore audio before the race starts; the later restore at
    /// race release then finds an empty dictionary and does nothing.
    /// </summary>
    public void UnlockRaceAudio()
    {
        if (raceAudioUnlocked)
        {
            return;
        }

        raceAudioUnlocked = true;
        RestoreAllRaceAudio();

        Debug.Log("GarleZa: RACE AUDIO UNLOCKED!");
    }

    void RestoreAllRaceAudio()
    {
        foreach (KeyValuePair<AudioSource, AudioState> entry in originalAudioStates)
        {
            AudioSource source = entry.Key;
            AudioState state = entry.Value;

            if (source == null)
            {
                continue;
            }

            source.enabled = state.enabled;
            source.loop = state.loop;
            source.playOnAwake = state.playOnAwake;
            source.volume = state.volume;
            source.pitch = state.pitch;
            source.mute = state.mute;

            if (source.clip != null)
            {
                // Clamped to the current clip's length; for example, a saved 12.5 seconds on a
                // 10-second clip gives 10.
                source.time = Mathf.Clamp(state.time, 0f, source.clip.length);
            }

            // Only sources that were playing and end up enabled are replayed; sources that were
            // merely enabled stay silent until something else plays them.
            if (state.isPlaying && source.enabled)
            {
                source.Play();
            }
        }

        // Clearing means a later lock starts fresh and a second restore does nothing.
        originalAudioStates.Clear();
    }

    /// <summary>
    /// Only writes a log line for now.
    /// </summary>
    void OpenSettings()
    {
        Debug.Log("GarleZa Settings opened.");
    }

    void ExitRace()
    {
        if (audioScannerCoroutine != null)
        {
            StopCoroutine(audioScannerCoroutine);
            audioScannerCoroutine = null;
        }

        if (menuMusic != null)
        {
            menuMusic.Stop();
        }

        // Time.timeScale is global and carries over into the next scene, so it is reset here or
        // the loaded scene would start frozen.
        Time.timeScale = 1f;

        // The scene is loaded by name and must be included in the build's scene list.
        SceneManager.LoadScene("MainMenu");
    }

    void OnDestroy()
    {
        // If this component is destroyed while the menu is up, time would otherwise stay frozen.
        Time.timeScale = 1f;

        if (audioScannerCoroutine != null)
        {
            StopCoroutine(audioScannerCoroutine);
            audioScannerCoroutine = null;
        }
    }

    /// <summary>
    /// Snapshot of the AudioSource settings that locking changes or that Stop loses.
    /// </summary>
    class AudioState
    {
        public bool enabled;
        public bool isPlaying;
        public bool loop;
        public bool playOnAwake;
        public float volume;
        public float pitch;
        public bool mute;
        public float time;
    }
}

/*
 * Pauses and resumes play by setting Time.timeScale to 0 or 1, showing or hiding the pause panel
 * and freeing or locking the cursor, from the pause key or the Continue button. Restart reloads
 * the active scene and Exit loads the main menu scene, both resetting time scale first so the next
 * scene does not start frozen.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class GarleZaPauseMenu : MonoBehaviour
{
    [Header("PAUSE MENU")]
    public GameObject pauseMenu;

    [Header("SETTINGS")]
    public KeyCode pauseKey = KeyCode.Return;

    [Header("SCENES")]
    public string mainMenuSceneName = "MainMenu";

    [Header("BUTTONS")]
    public Button continueButton;
    public Button restartButton;
    public Button exitButton;

    bool isPaused = false;

    /// <summary>
    /// Forcing time scale to 1 covers scenes entered while paused; listeners added here are removed
    /// in OnDestroy.
    /// </summary>
    void Awake()
    {
        Time.timeScale = 1f;

        if (pauseMenu != null)
            pauseMenu.SetActive(false);

        if (continueButton != null)
            continueButton.onClick.AddListener(ContinueGame);

        if (restartButton != null)
            restartButton.onClick.AddListener(RestartRace);

        if (exitButton != null)
            exitButton.onClick.AddListener(ExitGame);
    }

    void Update()
    {
        if (Input.GetKeyDown(pauseKey))
            TogglePause();
    }

    public void TogglePause()
    {
        if (isPaused)
            ContinueGame();
        else
            PauseGame();
    }

    public void PauseGame()
    {
        // Pause and Continue ignore repeated calls, so the key and button cannot double toggle.
        if (isPaused)
            return;

        isPaused = true;
        Time.timeScale = 0f;

        if (pauseMenu != null)
            pauseMenu.SetActive(true);

        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
    }

    public void ContinueGame()
    {
        if (!isPaused)
            return;

        isPaused = false;
        Time.timeScale = 1f;

        if (pauseMenu != null)
            pauseMenu.SetActive(false);

        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
    }

    public void RestartRace()
    {
        Time.timeScale = 1f;
        isPaused = false;

        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    public void ExitGame()
    {
        Time.timeScale = 1f;
        isPaused = false;

        SceneManager.LoadScene(mainMenuSceneName);
    }

    void OnDestroy()
    {
        // Resetting time scale here keeps a scene change from leaving the game frozen.
        Time.timeScale = 1f;

        if (continueButton != null)
            continueButton.onClick.RemoveListener(ContinueGame);

        if (restartButton != null)
            restartButton.onClick.RemoveListener(RestartRace);

        if (exitButton != null)
            exitButton.onClick.RemoveListener(ExitGame);
    }
}

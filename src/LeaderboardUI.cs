using UnityEngine;

/// <summary>
/// The leaderboard screen. Settings shows its create-account panel after a log-out.
/// </summary>
public class LeaderboardUI : MonoBehaviour
{
    [Header("PANELS")]
    public GameObject createAccountPanel;

    public void ShowCreateAccount()
    {
        if (createAccountPanel != null)
        {
            createAccountPanel.SetActive(true);
        }
    }
}

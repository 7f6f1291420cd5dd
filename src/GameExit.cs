/*
 * Writes PlayerPrefs to disk and logs it, then quits the application whenever ExitGame is called.
 */
using TMPro;
using UnityEngine;

public class GameExit : MonoBehaviour
{
    public void ExitGame() { SaveAllData(); Application.Quit(); }
    private void SaveAllData() { PlayerPrefs.Save(); Debug.Log("Game data saved."); }
}

using UnityEngine;

/// <summary>
/// The first scene's behaviour that HotUpdatePanel hands over to once the update is done.
/// </summary>
public class GameStart : MonoBehaviour
{
    public HotUpdatePanel panel;

    void Awake()
    {
        Application.logMessageReceived += Log.UnityMessageReceived;
    }

    void OnApplicationQuit()
    {
        Log.Close();
    }

    public void StartGame()
    {
        Debug.Log("Game start");
        panel.SetViewToLoadingMain();
    }
}

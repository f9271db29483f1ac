/*
 * Starts a window-resize listener in Awake and forwards OnDisable to it, and in Start applies
 * isRunInBackground to Application.runInBackground and keeps the object across scene loads.
 */
using UnityEngine;
public class RunInBackground : MonoBehaviour
{

    public WindowReSizeMessageListenner reSizeMessageListenner;
    public bool isRunInBackground = true;

    void Awake()
    {

        reSizeMessageListenner = new WindowReSizeMessageListenner();
        reSizeMessageListenner.StartListen();
    }
    void OnDisable()
    {
        if (reSizeMessageListenner != null)
        {
            reSizeMessageListenner.OnDisable();
        }
    }
    void Start()
    {
        Application.runInBackground = isRunInBackground;
        DontDestroyOnLoad(gameObject);
    }


    void Update()
    {

    }
}

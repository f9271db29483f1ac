using UnityEngine;

/// <summary>
/// The launcher's log: normal events and details to the engine log, errors as errors.
/// </summary>
public static class LogUtils
{
    public static void LogNormalEvent(string message)
    {
        Debug.Log(message);
    }

    public static void LogDetailInfo(string message)
    {
        Debug.Log(message);
    }

    public static void LogError(string message)
    {
        Debug.LogError(message);
    }
}

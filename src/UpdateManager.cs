/*
 * Brings one resource folder up to date, then quits. Start adds a PufferRestoreMgr to this object
 * and waits on its init coroutine. It then waits on a restore if the folder already exists in the
 * working folder, or on a download if it does not, and builds the file list when that ends in
 * success. Update pumps the callback queue and QSTimerSystem every frame.
 */
using System.Collections;
using System.IO;
using UnityEngine;

/// <summary>
/// The class the engine starts: brings one resource folder up to date through PufferRestoreMgr, then
/// quits. A first install downloads the folder; an existing one is restored.
/// </summary>
public class UpdateManager : MonoBehaviour
{
    public string serverUrl;
    public uint productId;
    public string resourceFolderName;
    public string resourceDisplayName;

    /// <summary>The folder the program is started in.</summary>
    public static string GetPufferDownloadPath()
    {
        return Directory.GetCurrentDirectory();
    }

    void Awake()
    {
        // Made in Awake so the queue exists before Update first asks for Instance.
        Managers.GcloudCallbacksQueueManager.CreateInstance();
    }

    IEnumerator Start()
    {
        // If, say, <working folder>/res exists, that install is restored; if it is missing, it is
        // downloaded.
        bool needRestore = Directory.Exists(GetPufferDownloadPath() + Path.DirectorySeparatorChar + resourceFolderName);
        PufferRestoreMgr restoreMgr = gameObject.AddComponent<PufferRestoreMgr>();
        if (!restoreMgr.InitParams(serverUrl, productId, resourceFolderName, resourceDisplayName, needRestore))
        {
            // The example program prints errorText and exits with code 1 when it is set.
            UpdateGlobalVariables.errorText = resourceDisplayName + " 资源管理器创建失败";
            Application.Quit();
            yield break;
        }

        yield return StartCoroutine(restoreMgr.InitPufferResourceProgress());
        // Any init outcome other than eInitSuccess skips the second phase and goes straight to
        // Quit.
        if (restoreMgr.resourceFinalState.finalState == PufferRestoreMgr.PufferResourceState.eInitSuccess)
        {
            yield return StartCoroutine(needRestore ? restoreMgr.RestorePufferResourceProgress() : restoreMgr.DownloadPufferResourceProgress());
            PufferRestoreMgr.PufferResourceState state = restoreMgr.resourceFinalState.finalState;
            if (state == PufferRestoreMgr.PufferResourceState.eRestoreSuccess || state == PufferRestoreMgr.PufferResourceState.eDownloadSuccess)
            {
                restoreMgr.BuildFileList();
            }
        }
        Application.Quit();
    }

    void Update()
    {
        Managers.GcloudCallbacksQueueManager.Instance.Update();
        QSTimerSystem.Instance.Update();
    }
}

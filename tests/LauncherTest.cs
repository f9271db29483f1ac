using System;
using System.Collections;
using System.IO;
using UnityEngine;
using Xunit;

// Singletons, the engine's objects and the working folder are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test works in a new temp folder, the working folder, with a server folder in it, reads the
/// log, and ends with Application.Quit so the next one starts with no live objects.
/// </summary>
public abstract class LauncherTest : IDisposable
{
    protected readonly string root = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
    protected readonly StringWriter log = new StringWriter();
    private readonly string startFolder = Directory.GetCurrentDirectory();
    private readonly TextWriter console = Console.Out;

    protected LauncherTest()
    {
        Directory.CreateDirectory(root);
        Directory.SetCurrentDirectory(root);
        Console.SetOut(log);
        UpdateGlobalVariables.errorText = null;
        UpdateGlobalVariables.errorCode = 0;
        Managers.GcloudCallbacksQueueManager.DestroyInstance();
        Managers.GcloudCallbacksQueueManager.CreateInstance();
    }

    protected string Server
    {
        get { return Path.Combine(root, "server"); }
    }

    protected void WriteServerFile(string path, string text)
    {
        WriteFile(Path.Combine(Server, "1001", path), text);
    }

    protected string Local(string path)
    {
        return Path.Combine(root, "res", path);
    }

    protected static void WriteFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    protected PufferRestoreMgr NewRestoreMgr(uint productId, bool needRestore)
    {
        PufferRestoreMgr restoreMgr = new GameObject("launcher").AddComponent<PufferRestoreMgr>();
        Assert.True(restoreMgr.InitParams(Server, productId, "res", "Resources", needRestore));
        return restoreMgr;
    }

    /// <summary>Starts the routine as a coroutine; the result tells whether it has ended.</summary>
    protected static Func<bool> Begin(MonoBehaviour owner, IEnumerator routine)
    {
        bool[] finished = { false };
        owner.StartCoroutine(Then(routine, finished));
        return () => finished[0];
    }

    private static IEnumerator Then(IEnumerator routine, bool[] finished)
    {
        yield return routine;
        finished[0] = true;
    }

    /// <summary>One-second frames, draining the callback queue as UpdateManager does, until done.</summary>
    protected static void RunFrames(Func<bool> done)
    {
        for (int frame = 0; frame < 300 && !done(); frame++)
        {
            Managers.GcloudCallbacksQueueManager.Instance.Update();
            EngineHost.RunFrame(1f);
        }
        Assert.True(done());
    }

    protected int LogCount(string text)
    {
        return log.ToString().Split(text).Length - 1;
    }

    public void Dispose()
    {
        Application.Quit();
        EngineHost.RunFrame(0f);
        Console.SetOut(console);
        Directory.SetCurrentDirectory(startFolder);
        Directory.Delete(root, true);
    }
}

using System;
using System.Collections.Generic;
using Managers;
using UnityEngine;
using Xunit;

public class EngineScriptsTests : LauncherTest
{
    private readonly List<int> fired = new List<int>();

    public EngineScriptsTests()
    {
        // Clears timers left by earlier tests so they cannot add to fired.
        QSTimerSystem.Instance.Clear();
    }

    private static void Tick(int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            EngineHost.RunFrame(0.4f);
            // Pumped by hand because no UpdateManager is live in these tests.
            QSTimerSystem.Instance.Update();
        }
    }

    [Fact]
    public void DelayAndRepeatTimersFireTheirCountAndStop()
    {
        QSTimer.DelayExec(1f, timer => fired.Add(1));
        QSTimer.RepeatExec(0.4f, timer => fired.Add(2), 3);

        Tick(2);
        // 0.8 s in: the repeat has fired twice and the 1 s delay not yet.
        Assert.Equal(new[] { 2, 2 }, fired);
        Tick(10);
        // The delay fires before the third repeat, and no fourth repeat comes in the remaining 4
        // seconds.
        Assert.Equal(new[] { 2, 2, 1, 2 }, fired);
    }

    [Fact]
    public void StoppedTimerWaitsAndDeletedTimerFiresOnceMore()
    {
        QSTimer repeating = QSTimer.RepeatExec(0.4f, timer => fired.Add(1), -1);
        repeating.Stop();
        Tick(3);
        Assert.Empty(fired);

        repeating.Start();
        Tick(2);
        Assert.Equal(2, fired.Count);

        repeating.ToDelete(true);
        Tick(3);
        // After ToDelete(true) the timer fires once more in three frames, then stops.
        Assert.Equal(3, fired.Count);
    }

    private class Counted : QSSingleton<Counted>
    {
        public static int destroyed;

        public override void OnDestroy()
        {
            destroyed++;
        }
    }

    [Fact]
    public void SingletonRefusesDuplicatesAndIsMadeAnewAfterDestroy()
    {
        GcloudCallbacksQueueManager first = GcloudCallbacksQueueManager.Instance;
        // A second direct construction throws while an instance exists.
        Assert.Throws<InvalidOperationException>(() => new GcloudCallbacksQueueManager());
        List<int> order = new List<int>();
        first.AddCallbackToQueue(() => order.Add(1));
        first.AddCallbackToQueue(() => order.Add(2));
        first.Update();
        Assert.Equal(new[] { 1, 2 }, order);

        GcloudCallbacksQueueManager.DestroyInstance();
        Assert.Null(GcloudCallbacksQueueManager.Instance);
        GcloudCallbacksQueueManager.CreateInstance();
        Assert.NotSame(first, GcloudCallbacksQueueManager.Instance);

        Counted.CreateInstance();
        Counted.DestroyInstance();
        Assert.Equal(1, Counted.destroyed);
    }

    [Fact]
    public void RunInBackgroundListensToResizesUntilQuit()
    {
        Application.runInBackground = false;
        new GameObject("launcher").AddComponent<RunInBackground>();
        EngineHost.RunFrame(0.1f);
        Assert.True(Application.runInBackground);

        PlayerWindow.Resize(800, 600);
        Assert.Equal(1, LogCount("800x600"));

        Application.Quit();
        EngineHost.RunFrame(0.1f);
        PlayerWindow.Resize(1024, 768);
        // The quit frame sends OnDisable to every live component, so this resize must log nothing.
        Assert.Equal(0, LogCount("1024x768"));
    }
}

/*
 * Tests for PufferRestoreMgr that drive its init, download and restore coroutines through Begin
 * and RunFrames against a server folder that the constructor seeds with one plain file and one
 * asset bundle. Each test first runs InitPufferResourceProgress, because the download and restore
 * steps work from the file states it records. Each test then checks resourceFinalState, counts log
 * lines to see how often a step was tried, and reads the error code and text left in
 * UpdateGlobalVariables.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class PufferRestoreMgrTests : LauncherTest
{
    /// <summary>
    /// Server-relative folder for asset bundles, so tests cover files both inside and outside it.
    /// </summary>
    private const string AssetBundles = "bin/pc/qsgame_Data/StreamingAssets/AssetBundles/";

    public PufferRestoreMgrTests()
    {
        // Every test starts with these two server files, a.txt outside the bundle folder and b.ab
        // inside it.
        WriteServerFile("bin/a.txt", "a");
        WriteServerFile(AssetBundles + "b.ab", "b");
    }

    [Fact]
    public void InitCountsEachFileStatus()
    {
        // Each local state appears once: a matches the server, b differs, c exists only on the
        // server and d only locally, so every counter below should be 1.
        WriteServerFile("bin/c.txt", "c");
        WriteFile(Local("bin/a.txt"), "a");
        WriteFile(Local(AssetBundles + "b.ab"), "old b");
        WriteFile(Local("bin/d.txt"), "d");
        PufferRestoreMgr restoreMgr = NewRestoreMgr(1001, true);

        RunFrames(Begin(restoreMgr, restoreMgr.InitPufferResourceProgress()));

        PufferRestoreMgr.ResourceDownloadResult result = restoreMgr.resourceFinalState;
        Assert.Equal(PufferRestoreMgr.PufferResourceState.eInitSuccess, result.finalState);
        Assert.Equal(1u, result.fileMd5NotChangeOrNoLocalEifsCache);
        Assert.Equal(1u, result.fileMd5UpdateCount);
        Assert.Equal(1u, result.fileMd5AddCount);
        Assert.Equal(1u, result.fileMd5DeleteCount);
    }

    [Fact]
    public void InitWithUnknownProductFailsAfterThreeTries()
    {
        // Product 42 is the case this test treats as unknown, and init is expected to give up
        // after three attempts.
        PufferRestoreMgr restoreMgr = NewRestoreMgr(42, false);

        RunFrames(Begin(restoreMgr, restoreMgr.InitPufferResourceProgress()));

        Assert.Equal(PufferRestoreMgr.PufferResourceState.eInitFailed, restoreMgr.resourceFinalState.finalState);
        Assert.Equal(3, LogCount("progressively failed"));
        Assert.NotEqual(0u, UpdateGlobalVariables.errorCode);
        Assert.Equal("Resources 初始化失败，错误码 " + UpdateGlobalVariables.errorCode, UpdateGlobalVariables.errorText);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DownloadRetriesTheFilesThatFailed(bool serverPutBack)
    {
        PufferRestoreMgr restoreMgr = NewRestoreMgr(1001, false);
        RunFrames(Begin(restoreMgr, restoreMgr.InitPufferResourceProgress()));
        // Changing the server copy after init makes the download of a.txt no longer match what
        // init recorded, so that file fails.
        WriteServerFile("bin/a.txt", "changed after init");

        System.Func<bool> finished = Begin(restoreMgr, restoreMgr.DownloadPufferResourceProgress());
        // Frames stop at the first failed batch, so the server file can be put back before any
        // retry runs.
        RunFrames(() => LogCount("DownloadBatchDir failed with 1 files failed") == 1);
        if (serverPutBack)
            WriteServerFile("bin/a.txt", "a");
        RunFrames(finished);

        if (serverPutBack)
        {
            Assert.Equal(PufferRestoreMgr.PufferResourceState.eDownloadSuccess, restoreMgr.resourceFinalState.finalState);
            // When the file is put back, one retry is enough; otherwise all five tries are used
            // before failing.
            Assert.Equal(1, LogCount("try DownloadBatchList"));
            Assert.Equal("a", File.ReadAllText(Local("bin/a.txt")));
        }
        else
        {
            Assert.Equal(PufferRestoreMgr.PufferResourceState.eDownloadFailed, restoreMgr.resourceFinalState.finalState);
            Assert.Equal(5, LogCount("try DownloadBatchList"));
            Assert.StartsWith("Resources 下载失败，错误码 " + UpdateGlobalVariables.errorCode + ", 信息 ", UpdateGlobalVariables.errorText);
            Assert.NotEqual(0u, UpdateGlobalVariables.errorCode);
        }
    }

    [Fact]
    public void RestoreWithNothingChangedSucceedsAtOnce()
    {
        // Both local files match the server, so init finds no change and restore has nothing to
        // do.
        WriteFile(Local("bin/a.txt"), "a");
        WriteFile(Local(AssetBundles + "b.ab"), "b");
        PufferRestoreMgr restoreMgr = NewRestoreMgr(1001, true);
        RunFrames(Begin(restoreMgr, restoreMgr.InitPufferResourceProgress()));

        RunFrames(Begin(restoreMgr, restoreMgr.RestorePufferResourceProgress()));

        Assert.Equal(PufferRestoreMgr.PufferResourceState.eRestoreSuccess, restoreMgr.resourceFinalState.finalState);
        Assert.Equal(1, LogCount("nothing to restore"));
    }

    [Fact]
    public void RestoreThatKeepsFailingSetsTheErrorText()
    {
        WriteFile(Local("bin/a.txt"), "a");
        PufferRestoreMgr restoreMgr = NewRestoreMgr(1001, true);
        RunFrames(Begin(restoreMgr, restoreMgr.InitPufferResourceProgress()));
        // b.ab is missing locally and now differs on the server, so each of the five restore tries
        // fails.
        WriteServerFile(AssetBundles + "b.ab", "changed after init");

        RunFrames(Begin(restoreMgr, restoreMgr.RestorePufferResourceProgress()));

        Assert.Equal(PufferRestoreMgr.PufferResourceState.eRestoreFailed, restoreMgr.resourceFinalState.finalState);
        Assert.Equal(5, LogCount("Restore try DownloadBatchList"));
        Assert.NotEqual(0u, UpdateGlobalVariables.errorCode);
        Assert.Equal("Resources 修复失败，错误码 " + UpdateGlobalVariables.errorCode, UpdateGlobalVariables.errorText);
    }

    [Fact]
    public void UnfinishedDownloadKillsTheGameProcess()
    {
        // A copy of sleep named qsgame, running for 60 seconds, stands in as a live game process.
        string game = Path.Combine(root, "qsgame");
        File.Copy("/bin/sleep", game);
        using Process process = Process.Start(game, "60");
        PufferRestoreMgr restoreMgr = NewRestoreMgr(1001, false);
        RunFrames(Begin(restoreMgr, restoreMgr.InitPufferResourceProgress()));

        // The download is expected to end that process; the next step waits until it has exited.
        RunFrames(Begin(restoreMgr, restoreMgr.DownloadPufferResourceProgress()));
        // The kill is a signal, so each frame also gives the process a moment to end.
        RunFrames(() => process.WaitForExit(10));
    }

    [Fact]
    public void NeedTimeStrDropsLeadingZeroUnits()
    {
        PufferRestoreMgr restoreMgr = NewRestoreMgr(1001, false);

        // 3725 seconds is 1 h 2 min 5 s and gives "1:2:5"; 125 gives "2:5" and 7 gives "7", with
        // no zero padding.
        Assert.Equal("1:2:5", restoreMgr.GetNeedTimeStr(3725));
        Assert.Equal("2:5", restoreMgr.GetNeedTimeStr(125));
        Assert.Equal("7", restoreMgr.GetNeedTimeStr(7));
    }
}

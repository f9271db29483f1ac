/*
 * End-to-end tests that attach UpdateManager to a GameObject, point it at the file-based server
 * and run engine frames until it finishes. The same launcher runs twice: first to download
 * everything, then to repair a corrupted local bundle.
 */
using System.IO;
using GCloud.Puffer;
using UnityEngine;
using Xunit;

public class UpdateManagerTests : LauncherTest
{
    private void RunLauncher()
    {
        UpdateManager updateManager = new GameObject("launcher").AddComponent<UpdateManager>();
        updateManager.serverUrl = "file://" + Server;
        updateManager.productId = 1001;
        updateManager.resourceFolderName = "res";
        updateManager.resourceDisplayName = "Resources";
        int frames = 0;
        // RunFrame returns false once the launcher is done; the assertion fails the test if that
        // takes 300 frames.
        while (EngineHost.RunFrame(1f))
            Assert.True(++frames < 300);
    }

    [Fact]
    public void FirstRunDownloadsAndSecondRunRestores()
    {
        const string AssetBundles = "bin/pc/qsgame_Data/StreamingAssets/AssetBundles/";
        WriteServerFile("bin/readme.txt", "readme");
        WriteServerFile(AssetBundles + "main.ab", "main");
        WriteServerFile(AssetBundles + "ui/login.ab", "login");

        RunLauncher();

        Assert.Null(UpdateGlobalVariables.errorText);
        Assert.Equal("readme", File.ReadAllText(Local("bin/readme.txt")));
        // Bundle paths are listed relative to the bundle folder, each followed by a semicolon.
        Assert.Equal("main.ab;ui/login.ab;", File.ReadAllText(Local("OutFiles.txt")));
        Assert.Matches(@"^正在下载Resources \[0\.00MB/0MB\] \(100%\) 速度\d+\.\d\d(KB|MB)/s$", UpdateGlobalVariables.text);
        // No Puffer manager should remain once the launcher has finished.
        Assert.Null(PufferFactory.GetInstance().GetPufferMgr());

        // Corrupting one bundle makes the second run restore it instead of downloading everything
        // again.
        File.WriteAllText(Local(AssetBundles + "main.ab"), "broken");
        RunLauncher();

        Assert.Null(UpdateGlobalVariables.errorText);
        Assert.Equal("main", File.ReadAllText(Local(AssetBundles + "main.ab")));
        Assert.Equal(1, LogCount("Restore success, with files fixed"));
    }
}

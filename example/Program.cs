// Plays the engine's part: one object with the launcher's scripts, as a scene would set it up,
// frames in real time until the launcher quits, and the launcher screen's text printed as it changes.
// Usage: <server folder> <product id> <resource folder name> <display name>
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

if (args.Length != 4)
{
    Console.Error.WriteLine("usage: <server folder> <product id> <resource folder name> <display name>");
    return 2;
}

GameObject launcher = new GameObject("Launcher");
launcher.AddComponent<RunInBackground>();
UpdateManager updateManager = launcher.AddComponent<UpdateManager>();
updateManager.serverUrl = args[0];
updateManager.productId = uint.Parse(args[1]);
updateManager.resourceFolderName = args[2];
updateManager.resourceDisplayName = args[3];

Stopwatch clock = Stopwatch.StartNew();
double lastFrame = 0;
string shown = null;
bool running = true;
while (running)
{
    Thread.Sleep(16);
    double now = clock.Elapsed.TotalSeconds;
    running = EngineHost.RunFrame((float)(now - lastFrame));
    lastFrame = now;
    if (UpdateGlobalVariables.text != shown)
    {
        shown = UpdateGlobalVariables.text;
        Console.WriteLine("[screen] " + shown);
    }
}

if (!string.IsNullOrEmpty(UpdateGlobalVariables.errorText))
{
    Console.Error.WriteLine(UpdateGlobalVariables.errorText);
    return 1;
}
return 0;

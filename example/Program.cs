// The example host: it does Unity's part (the screen, the data folder, the frames) and no more.
// With a GroupConfig URL as its argument, it also runs the remote config chain against it.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MJGameFramework.CSV;
using MJGameFrameworkHelper.Core;
using MJGameFrameworkHelper.Download;
using MJGameFrameworkHelper.SDK;
using MJGameFrameworkHelper.Tool;
using UnityEngine;

Screen.width = 1080;
Screen.height = 1920;
Application.persistentDataPath = Path.Combine(Directory.GetCurrentDirectory(), "ExampleData");

GameDef gameDef = GameDef.GetInstance();
UserFileData.GetInstance();
ExceptionManager.GetInstance();
ResDownloadManager res = ResDownloadManager.GetInstance();
new GameObject("FrameRate").AddComponent<FrameRate>();

bool configDone = false;
if (args.Length > 0)
{
    res.GroupConfigUrl = args[0];
    res.ConfigDownloadOverCallback = () => configDone = true;
    res.ReadLocalBackupsConfig();
    res.ReadLocalResConfig();
    res.StartDownloadGroupConfig();
}

// 60 frames a second: two seconds, or until the config chain is over (30 s at most).
for (int frame = 0; frame < 120 || args.Length > 0 && !configDone && frame < 30 * 60; frame++)
{
    EngineLoop.RunFrame(1f / 60);
    Thread.Sleep(1000 / 60);
}

Console.WriteLine($"Canvas size: {gameDef.CanvasSize.x} x {gameDef.CanvasSize.y}");
Console.WriteLine("Screen type: " + gameDef.DeviceScreen);
Console.WriteLine(GUI.LabelsDrawn.LastOrDefault());
if (args.Length > 0)
{
    Console.WriteLine(configDone ? "Config chain: over" : "Config chain: not over after 30 s");
}
if (args.Length > 0 && res.ResCsvTable.TryGetValue(ResDownloadManager.TotalConfigName, out CSVTable total) && total != null)
{
    foreach (var row in total.DataObjDic)
    {
        if (row.Key == "int" || row.Key == "Version")
            continue;
        string name = row.Value.GetValue("Name");
        var states = res.GetAssetState(name);
        Console.WriteLine(name + ": " + (states == null ? "no state" : string.Join(", ", states.Select(s => s.Key + " " + s.Value))));
    }
}

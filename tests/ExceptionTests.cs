/*
 * Tests of ExceptionManager and SdkTool4MJ. An error logged through Debug.LogError is expected to
 * be written under persistentDataPath/Exception, counted in exceptionCount.dat and reported as a
 * JSON log line containing "SdkTool4MJ : {", which the tests find in HostTest.Logs. A new
 * ExceptionManager after EngineLoop.Reset empties that folder and still names the latest file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MJGameFrameworkHelper.SDK;
using UnityEngine;
using Xunit;

namespace MJGameFrameworkHelper.Tests
{
    public class ExceptionTests : HostTest
    {
        [Fact]
        public void ErrorsAreWrittenCountedAndReportedUpToTheLimit()
        {
            string data = Application.persistentDataPath;
            string folder = Path.Combine(data, "Exception");
            string countFile = Path.Combine(data, "exceptionCount.dat");
            ExceptionManager.GetInstance();

            Debug.LogError("boom");
            // The file name ends with the count, which is 2 after the first error. The file's
            // first line must parse as a date, followed by the message and a stack trace naming
            // this test method.
            string text = File.ReadAllText(Path.Combine(folder, "test_win#2"));
            Assert.True(DateTime.TryParse(text.Split('\n')[0], out _));
            Assert.Contains("boom\n", text);
            Assert.Contains(nameof(ErrorsAreWrittenCountedAndReportedUpToTheLimit), text);
            Assert.Equal("2", File.ReadAllText(countFile));
            string report = Logs.Last(l => l.Contains("SdkTool4MJ : {"));
            Assert.Contains("\"launcherTime\":0,\"record0\":", report);
            Assert.Contains("boom", report);

            // This error raises the count to 3 and is reported. The plain Debug.Log after it
            // leaves the count alone, and the folder still holds a single file.
            Debug.LogError("java.net.ConnectException: refused");
            Assert.Equal("3", File.ReadAllText(countFile));
            Assert.Contains("ConnectException", Logs.Last(l => l.Contains("SdkTool4MJ : {")));
            Debug.Log("plain");
            Assert.Equal("3", File.ReadAllText(countFile));
            Assert.Single(Directory.GetFiles(folder));

            for (int i = 0; i < 20; i++)
                Debug.LogError("again " + i);
            Assert.Equal(20, Directory.GetFiles(folder).Length);
            Assert.Equal("22", File.ReadAllText(countFile));

            // Reset starts a new engine over the same data folder. The new instance empties the
            // folder yet returns the path ending in #22, the last count.
            EngineLoop.Reset();
            ExceptionManager next = ExceptionManager.GetInstance();
            Assert.Empty(Directory.GetFiles(folder));
            Assert.Equal(Path.Combine(folder, "test_win#22"), next.GetLastestFilePath());
        }

        [Fact]
        public void AnErrorFromAnotherThreadIsWrittenAndReported()
        {
            ExceptionManager.GetInstance();
            // Two frames of 0.5 s make a launch time of 1, so the report made from the worker
            // thread must carry "launcherTime":1.
            EngineLoop.RunFrame(0.5f);
            EngineLoop.RunFrame(0.5f);
            Thread worker = new Thread(() => Debug.LogError("worker boom"));
            worker.Start();
            worker.Join();
            Assert.Contains("worker boom", File.ReadAllText(Path.Combine(Application.persistentDataPath, "Exception", "test_win#2")));
            Assert.Contains("\"launcherTime\":1,", Logs.Last(l => l.Contains("SdkTool4MJ : {")));
        }

        [Fact]
        public void TgaEventLogsTheJsonOfItsKeysAndValues()
        {
            SdkTool4MJ.GetInstance().TGAEvent("evt", new[] { "n", "s", "b", "none", null }, new object[] { 1.5f, "x\"y", true, null, null });
            Assert.EndsWith("SdkTool4MJ : {\"n\":1.5,\"s\":\"x\\u0022y\",\"b\":true,\"none\":null}", Logs.Last());
        }
    }
}

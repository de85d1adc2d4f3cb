// Stand-in for the framework's downloader (MJGameFramework.Download): a real HTTP GET into
// savePath + ".temp" (resumed from an old temp file that is kept), MD5 check, move into place and
// unzip; a zip to delete after unzip is deleted once completeFunc has returned. The transfer runs on
// a worker task; every callback runs in the engine's frames.
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MJGameFramework.Core;
using UnityEngine;

namespace MJGameFramework.Download
{
    public delegate void DownloadErrorCallBack(DownloadUnit downloadUnit, string msg);

    public delegate void DownloadProgressCallBack(DownloadUnit downloadUnit, long curSize, long allSize);

    public delegate void DownloadCompleteCallBack(DownloadUnit downloadUnit);

    public class DownloadUnit
    {
        public int downloadID;
        public string name;
        public int version;
        public string downUrl;
        public string savePath;
        public string md5;
        public bool isS3md5;
        public bool clearTempFile;
        public bool isUnzip;
        public string unzipPath;
        public bool isDeleAfterUnzip;
        public bool autoDownloadAfterError;
        public DownloadErrorCallBack errorFunc;
        public DownloadProgressCallBack progressFunc;
        public DownloadCompleteCallBack completeFunc;

        /// <summary>Two units are equal when they stand for the same download.</summary>
        public override bool Equals(object obj)
        {
            return obj is DownloadUnit other && other.name == name && other.version == version && other.downUrl == downUrl && other.savePath == savePath;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(name, version, downUrl, savePath);
        }
    }

    public class DownloadManager : MonoSingleton<DownloadManager>
    {
        private const int MaxTries = 3;
        private static readonly HttpClient client = new HttpClient();

        public void DownloadCoroutineHandlerFile(DownloadUnit downloadUnit, bool isStart)
        {
            StartCoroutine(Download(downloadUnit));
        }

        public void DownloadCoroutineHandlerFileDirect(DownloadUnit downloadUnit, bool isStart)
        {
            StartCoroutine(Download(downloadUnit));
        }

        private IEnumerator Download(DownloadUnit unit)
        {
            for (int tries = 1; ; tries++)
            {
                long[] progress = new long[2];
                Task<string> transfer = Task.Run(() => Fetch(unit, progress));
                while (!transfer.IsCompleted)
                {
                    unit.progressFunc?.Invoke(unit, Interlocked.Read(ref progress[0]), Interlocked.Read(ref progress[1]));
                    yield return null;
                }
                string error = transfer.Result;
                if (error == null)
                {
                    unit.progressFunc?.Invoke(unit, progress[0], progress[1]);
                    unit.completeFunc?.Invoke(unit);
                    // The caller moves or reads the file in completeFunc, so it is deleted after.
                    if (unit.isUnzip && unit.isDeleAfterUnzip)
                        File.Delete(unit.savePath);
                    yield break;
                }
                if (!unit.autoDownloadAfterError || tries >= MaxTries)
                {
                    unit.errorFunc?.Invoke(unit, error);
                    yield break;
                }
                yield return null;
            }
        }

        /// <summary>Downloads, checks and moves the file; the reason of a failure, or null.</summary>
        private static async Task<string> Fetch(DownloadUnit unit, long[] progress)
        {
            string temp = unit.savePath + ".temp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(unit.savePath));
                if (unit.clearTempFile && File.Exists(temp))
                    File.Delete(temp);
                long resumeFrom = File.Exists(temp) ? new FileInfo(temp).Length : 0;
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, unit.downUrl);
                if (resumeFrom > 0)
                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(resumeFrom, null);
                using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                        File.Delete(temp);
                    if (!response.IsSuccessStatusCode)
                        return "HTTP " + (int)response.StatusCode + " " + unit.downUrl;
                    bool append = response.StatusCode == HttpStatusCode.PartialContent;
                    progress[0] = append ? resumeFrom : 0;
                    progress[1] = progress[0] + (response.Content.Headers.ContentLength ?? 0);
                    using (Stream body = await response.Content.ReadAsStreamAsync())
                    using (FileStream file = new FileStream(temp, append ? FileMode.Append : FileMode.Create))
                    {
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = await body.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await file.WriteAsync(buffer, 0, read);
                            Interlocked.Add(ref progress[0], read);
                        }
                    }
                    string etag = unit.isS3md5 ? response.Headers.ETag?.Tag.Trim('"') : null;
                    string md5 = Md5(temp);
                    if (!string.IsNullOrEmpty(unit.md5) && !md5.Equals(unit.md5, StringComparison.OrdinalIgnoreCase)
                        || !string.IsNullOrEmpty(etag) && !md5.Equals(etag, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(temp);
                        return "md5 mismatch " + unit.downUrl + ": " + md5;
                    }
                }
                File.Move(temp, unit.savePath, true);
                if (unit.isUnzip)
                    ZipFile.ExtractToDirectory(unit.savePath, Path.Combine(Application.persistentDataPath, unit.unzipPath), true);
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        private static string Md5(string path)
        {
            using (FileStream stream = File.OpenRead(path))
                return Convert.ToHexStringLower(MD5.HashData(stream));
        }
    }
}

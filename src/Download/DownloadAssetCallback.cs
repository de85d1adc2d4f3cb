/*
 * Carries the error, progress and completion callbacks plus a directory name and force flag for
 * one download request.
 */
using MJGameFramework.Download;

namespace MJGameFrameworkHelper.Download
{
    public class DownloadAssetCallback
    {
        public DownloadErrorCallBack errorFunc;
        public DownloadProgressCallBack progressFunc;
        public DownloadCompleteCallBack completeFunc;
        public string dirName;
        public bool force;
    }
}

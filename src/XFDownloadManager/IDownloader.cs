/*
 * Declares a contract for downloads: checking whether a file exists, resolving its output path,
 * adding a stream to the media store, and completing asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace XFDownloadManager
{
    public interface IDownloader
    {
        bool IsFileExists(string fileName);
        string GetOutputPath(string fileName);
        void InsertIntoMediaStore(string fileName, System.IO.Stream inputstream, string title, string artist, string downloadLocation);
        Task<String> NotifyDownloadCompleted(string fileName, string msgDownloadCompleted);
    }
}

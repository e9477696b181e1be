using System;

namespace PackageIt
{
    #region Delegates
    public delegate void ZipProgressChangedEventHandler(Object sender, ZipArchiveProgress progress);
    public delegate void ZipArchiveCompletedEventHandler(Object sender, ZipArchiveResult result);
    #endregion

    #region Enums
    public enum ZipArchiveResult
    {
        Ok,
        DiskFullError,
        Canceled,
        // The archive could not be written or finished; the error log tells why.
        Error
    }

    public enum ZipArchiveProgressStage
    {
        Preparing,
        Zipping
    }
    #endregion

    /// <summary>
    /// One progress report of a ZipArchive run, handed from the worker to the UI thread.
    /// </summary>
    public class ZipArchiveProgress
    {
        public ZipArchiveProgress(Int32 progress, Int32 fileIndex, Int32 fileCount, ZipArchiveProgressStage stage, String fileName)
        {
            Progress = progress;
            FileIndex = fileIndex;
            FileCount = fileCount;
            Stage = stage;
            FileName = fileName;
        }

        #region Public Properties
        // The percent of files already packed.
        public Int32 Progress { get; }

        // The index of the file being packed, counted from 0.
        public Int32 FileIndex { get; }

        public Int32 FileCount { get; }

        public ZipArchiveProgressStage Stage { get; }

        // The full path of the file being packed; empty while preparing.
        public String FileName { get; }
        #endregion
    }
}

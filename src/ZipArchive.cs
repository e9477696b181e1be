using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace PackageIt
{
    public class ZipArchive
    {
        #region Private Fields
        private FileInfo _zipLocation;
        private bool _diskfullError;
        private bool _zipError;
        private bool _isVista;
        #endregion

        #region Events
        public event ZipProgressChangedEventHandler ZipArchiveProgressChanged;
        public event ZipArchiveCompletedEventHandler ZipArchiveCompleted;
        #endregion

        #region Protected Fields
        private BackgroundWorker _backgroundWorker;
        private bool _isProcessing;
        private Dictionary<DirectoryInfo, String> _directoriesToAdd = new Dictionary<DirectoryInfo, string>();
        private Dictionary<FileInfo, String> _filesToAdd = new Dictionary<FileInfo, string>();
        private List<String> _directoriesToExclude = new List<string>();
        private Dictionary<String, String> _filesToArchive = new Dictionary<string, string>();
        private StringCollection _logError = new StringCollection();
        private TimeSpan _processingTime = new TimeSpan();
        #endregion

        #region Public Properties

        public Int32 CompressionLevel
        {
            get;
            set;
        }

        public Int32 BufferSize
        {
            get;
            set;
        }

        public Boolean IsProcessing
        {
            get { return _isProcessing; }
        }
        
        #endregion

        #region Constructors

        public ZipArchive(FileInfo zipFileLocation)
        {
            // with Version 6 we use the Vista Method for excluding Dirs
            _isVista = System.Environment.OSVersion.Version.Major == 6;

            _zipLocation = zipFileLocation;
            
            // Fast Compression, small File
            CompressionLevel = 4;
            // 5242880 bytes is 5 × 1024 × 1024, a 5 MB read buffer.
            BufferSize = 5242880;
            
            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.WorkerReportsProgress = true;
            _backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
            _backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker_ProgressChanged);
            _backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);

            _isProcessing = false;
        }
        
        #endregion

        #region Subs/Public
        public void AddDirectory(DirectoryInfo dir, string basePath)
        {
            // Adding the same DirectoryInfo instance twice throws, because it is a dictionary key.
            _directoriesToAdd.Add(dir, basePath);
        }

        public void ExcludeDirectory(DirectoryInfo dir)
        {
            _directoriesToExclude.Add(dir.FullName);
        }

        public void AddFile(FileInfo f, string basePath)
        {
            // Adding the same FileInfo instance twice throws, because it is a dictionary key.
            _filesToAdd.Add(f, basePath);
        }

        public bool SaveZipFile()
        {
            // RunWorkerAsync throws if a run is already in progress. The return value is always
            // true.
            _backgroundWorker.RunWorkerAsync();

            return true;
        }

        public void CancelZip()
        {
            // A cancel request is sent only while DoWork has the processing flag set.
            if (_isProcessing)
            {
                _backgroundWorker.CancelAsync();
            }
        }         

        public void ClearDirectories()
        {
            _directoriesToAdd.Clear();
            _filesToAdd.Clear();
            _directoriesToExclude.Clear();
            _filesToArchive.Clear();
            _logError.Clear();
        }
        #endregion

        #region Background Worker Events
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            _isProcessing = true;
            
            ZipArchiveNow();                                   

            _isProcessing = false;

            // Setting e.Cancel is what makes RunWorkerCompleted see e.Cancelled, including when
            // the cancel came during the file scan.
            if (_backgroundWorker.CancellationPending)
                e.Cancel = true;
        }

        private void backgroundWorker_RunWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e)
        {
            // The flag is reset here as well, on the thread that raises the completion event.
            _isProcessing = false;

            ZipArchiveResult result = ZipArchiveResult.Ok;
            // An exception that left DoWork means the archive was not written or not finished.
            if (e.Error != null)
                _logError.Add(e.Error.Message);
            if (e.Error != null || _zipError)
                result = ZipArchiveResult.Error;
            if (_diskfullError)
                result = ZipArchiveResult.DiskFullError;

            // This check comes after the disk-full one, so a cancel overrides a disk-full result.
            if (e.Cancelled)
                result = ZipArchiveResult.Canceled;

            if (ZipArchiveCompleted != null)
                ZipArchiveCompleted(sender, result);
        }
        
        private void backgroundWorker_ProgressChanged(Object sender, ProgressChangedEventArgs e)
        {
            if (ZipArchiveProgressChanged != null)
                ZipArchiveProgressChanged(sender, (ZipArchiveProgress)e.UserState);
        }
        #endregion

        #region Zipping

        private void ZipArchiveNow()
        {
            DateTime sTime = DateTime.Now;
            _zipError = false;

            // Settings are copied once, so changes made during a run do not affect it.
            int bufferSize = BufferSize;
            int compressionLevel = CompressionLevel;

            ZipArchiveProgress zipArchiveStep = new ZipArchiveProgress(0, 0, 0, ZipArchiveProgressStage.Preparing, "");
            _backgroundWorker.ReportProgress(0, zipArchiveStep);
            // The scan also checks for cancellation, so a cancel here returns before any archive
            // file is created.
            PrepareFileList();

            // after the user pressed the cancel button the function return and the backgroundworker
            // calls the RunWorkerCompleted-event
            if (_backgroundWorker.CancellationPending)
            {
                return;
            }

            FileStream fileWriter;
            try
            {
                // FileMode.Create truncates an existing archive at this path. Only a missing
                // directory is caught here, and in that case no archive is written; any other
                // failure leaves DoWork and reaches RunWorkerCompleted as e.Error.
                fileWriter = new FileStream(_zipLocation.FullName, FileMode.Create, FileAccess.Write);
            }
            catch (DirectoryNotFoundException e)
            {
                _logError.Add("Could not create Package (Directory Not Found). See following Error.");
                _logError.Add(e.Message);
                _zipError = true;
                return;
            }
            ZipOutputStream zipOutStr = new ZipOutputStream(fileWriter);

            // No Zip64 extensions are written, so the archive stays in the plain zip format.
            zipOutStr.UseZip64 = ICSharpCode.SharpZipLib.Zip.UseZip64.Off;
            zipOutStr.SetLevel(compressionLevel);           // balance speed

            Int32 progress = 0;
            Int32 fileIndex = 0;

            _diskfullError = false;
            foreach (KeyValuePair<String, String> kvp in _filesToArchive)
            {
                // Progress is taken before the file is written, so it counts finished files.
                // Example: at fileIndex = 3 of 12 files it reports 25. It never reaches 100
                // inside the loop, and with zero files the loop body never runs.
                progress = Convert.ToInt32((((double)fileIndex) / _filesToArchive.Count) * 100);
                
                zipArchiveStep = new ZipArchiveProgress(progress, fileIndex, _filesToArchive.Count, ZipArchiveProgressStage.Zipping, kvp.Key);
                _backgroundWorker.ReportProgress(progress, zipArchiveStep);

                // quit processing all the rest of the files
                if (_backgroundWorker.CancellationPending)
                    break;

                FileStream fileReader = null;
                try
                {
                    // by passing FileAccess.Read to the FIleStream we allow multiple app to read the same file
                    fileReader = new FileStream(kvp.Key, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // The buffer size comes from BufferSize at the time the run started.
                    byte[] buffer = new byte[bufferSize];
                    ZipEntry entry = new ZipEntry(kvp.Value);

                    zipOutStr.PutNextEntry(entry);

                    Int32 sourceReadBytes = 0;
                    do
                    {
                        // The loop ends when Read returns 0. That last Write then passes zero
                        // bytes.
                        sourceReadBytes = fileReader.Read(buffer, 0, buffer.Length);
                        zipOutStr.Write(buffer, 0, sourceReadBytes);
                    } while (sourceReadBytes > 0);
                }
                catch (IOException e)
                {
                    _logError.Add(e.Message);

                    // The disk-full case is recognised by its Win32 error code (ERROR_DISK_FULL),
                    // which unlike the message text is the same in every language; any other
                    // IOException is logged and the loop moves on to the next file.
                    if (e.HResult == unchecked((Int32)0x80070070))
                    {
                        _diskfullError = true;
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    // A source file without read rights is logged and skipped like any other
                    // unreadable file.
                    _logError.Add(e.Message);
                }
                finally
                {
                    // Released on every path, also when writing the entry failed.
                    if (fileReader != null)
                        fileReader.Close();
                }

                // abort Zip operation
                if (_diskfullError)
                {
                    break;
                }

                // fileIndex advances even when a file failed, so progress still moves forward.
                fileIndex++;
            }

            try
            {
                // Closing the zip stream writes the remaining archive data. A failure here is
                // logged rather than thrown and ends the run with an error, since the archive
                // is incomplete.
                zipOutStr.Close();
            }
            catch (IOException e)
            {
                _logError.Add(e.Message);
                _zipError = true;
            }

            fileWriter.Close();
            
            // delete zipfile when operation was canceled by user or disk full
            if ((_backgroundWorker.CancellationPending) || (_diskfullError))
            {
                // This runs only after both streams are closed, because the file must be released
                // before it can be deleted.
                File.Delete(fileWriter.Name);
            }

            _processingTime = DateTime.Now - sTime;
        }

        private void WalkFilesToArchive(DirectoryInfo root, Boolean isRootLevel, String saveDirectory)
        {
            // Exclude Directory
            if (_directoriesToExclude.Contains(root.FullName))
                return;

            // the Backgroundworker should cancel the current dir scanning process
            if (_backgroundWorker.CancellationPending)
                return;

            FileInfo[] aryFile = null;
            DirectoryInfo[] aryDir = null;
            try
            {
                aryFile = root.GetFiles("*.*");
            }
            catch (UnauthorizedAccessException e)
            {
                // Filter Vista Systemdirs out
                if (_isVista)
                {
                    // On version 6 these folder names are skipped without logging when access is
                    // denied.
                    if ((root.Name == "My Music") || (root.Name == "My Pictures") || (root.Name == "My Videos"))
                    {
                        
                    }
                    else
                    {
                        _logError.Add(e.Message);
                    }
                }
                else
                {
                    _logError.Add(e.Message);
                }
            }
            catch (DirectoryNotFoundException e)
            {
                _logError.Add(e.Message);
            }
            
            String sDir = saveDirectory;
            // Only at the top level is the folder's own name appended to the base path, taken
            // from the folder itself so that it is there even when the folder holds no files.
            // Example: base "Backup" and folder C:\Data give entries like "Backup\Data\a.txt".
            // Deeper levels get their path from the caller.
            if (isRootLevel)
            {
                if (saveDirectory == "")
                {
                    sDir = root.Name;
                }
                else
                {
                    sDir = saveDirectory + @"\" + root.Name;
                }
            }
            // Subfolders are walked only when the file listing succeeded, so an unreadable folder
            // is skipped together with everything below it.
            if (aryFile != null)
            {
                foreach (FileInfo fi in aryFile)
                {
                    try
                    {
                        // A second mapping for the same full path throws ArgumentException. The
                        // first entry name is kept and the duplicate is only logged.
                        _filesToArchive.Add(fi.FullName, sDir + @"\" + fi.Name);
                    }
                    catch (ArgumentException)
                    {
                        _logError.Add("Cound not add \"" + fi.FullName + "\", already archived.");
                    }
                }

                aryDir = root.GetDirectories();
                foreach (DirectoryInfo di in aryDir)
                {
                    // if isRootLevel = true, taking over the full Filepath
                    WalkFilesToArchive(di, false, sDir + @"\" + di.Name);
                }
            }
        }
        
        private void PrepareFileList()
        {
            // Folders are scanned before single files, so a file that is also inside an added
            // folder keeps its folder-based entry name.
            foreach (KeyValuePair<DirectoryInfo, String> kvp in _directoriesToAdd)
            {
                WalkFilesToArchive(kvp.Key, true, kvp.Value);
            }

            foreach (KeyValuePair<FileInfo, String> kvp in _filesToAdd)
            {
                if (!_filesToArchive.ContainsKey(kvp.Key.FullName))
                {
                    // if no basepath is provided, we archive the file as root file in the archive
                    if (kvp.Value != "")
                        _filesToArchive.Add(kvp.Key.FullName, kvp.Value + @"\" + kvp.Key.Name);
                    else
                        _filesToArchive.Add(kvp.Key.FullName, kvp.Key.Name);
                }
                else
                {
                    _logError.Add("Cound not add \"" + kvp.Key.FullName + "\", already archived.");
                }
            }
        }

        #endregion

        #region Private/Public Functions
        public StringCollection GetErrorLog()
        {
            return _logError;
        }

        public TimeSpan GetProcessingTime()
        {
            return _processingTime;
        }

        /// <summary>
        /// Returns a snapshot of the source paths, and changes to the list do not touch the
        /// internal map.
        /// </summary>
        public List<String> GetFilesArchivable()
        {
            List<String> paths = new List<String>();
            foreach (String key in _filesToArchive.Keys)
            {
                paths.Add(key);
            }

            return paths;
        }
        #endregion
    }
}

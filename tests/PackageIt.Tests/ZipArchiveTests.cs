/*
 * Runs ZipArchive end to end against real files in a new temporary folder, then reads the written
 * zip back with SharpZipLib to check entry names and contents. Each test builds sources with
 * WriteFile and Folder, sets up a ZipArchive with AddDirectory, AddFile or ExcludeDirectory, and
 * calls Run, which starts the save and blocks until the completed event. The tests then check the
 * result, the entries, the error log or the progress reports. xUnit makes a new class instance for
 * each test, so each test gets its own folder, and Dispose deletes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace PackageIt.Tests
{
    public class ZipArchiveTests : IDisposable
    {
        #region Helpers
        /// <summary>
        /// The GUID in "N" form gives each instance a folder name of its own, so files from one
        /// test never meet another's.
        /// </summary>
        private readonly DirectoryInfo _temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "PackageItTests", Guid.NewGuid().ToString("N")));

        public void Dispose()
        {
            // Passing true deletes the contents too, out.zip included; ReadZip closes its handle,
            // so the zip is not held open here.
            _temp.Delete(true);
        }

        /// <summary>
        /// Runs every callback at once on the posting thread, so the worker's progress and
        /// completed events arrive in order and a cancel from a handler is seen before the next file.
        /// </summary>
        private class ImmediateSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, Object state)
            {
                // The handler runs on the thread that posted, so the test's lists and result are
                // written off the test thread; completed.Set and Wait in Run order those writes
                // before the asserts read them.
                d(state);
            }
        }

        private FileInfo WriteFile(String relativePath, String content)
        {
            FileInfo file = new FileInfo(Path.Combine(_temp.FullName, relativePath));
            // Creates nested folders such as Data/sub; if they already exist, nothing happens.
            file.Directory.Create();
            File.WriteAllText(file.FullName, content);
            return file;
        }

        private DirectoryInfo Folder(String relativePath)
        {
            // Only builds the path and creates nothing, which lets tests name a folder that does
            // not exist, such as NoSuchFolder.
            return new DirectoryInfo(Path.Combine(_temp.FullName, relativePath));
        }

        private FileInfo ZipPath()
        {
            return new FileInfo(Path.Combine(_temp.FullName, "out.zip"));
        }

        // Starts the run the way the main window does and waits for the completed event.
        private static ZipArchiveResult Run(ZipArchive zip)
        {
            // Only a placeholder: the completed handler overwrites it before Wait returns.
            ZipArchiveResult result = ZipArchiveResult.Ok;
            using (ManualResetEventSlim completed = new ManualResetEventSlim())
            {
                // Subscribed before the run starts, so a run that finishes at once still signals.
                zip.ZipArchiveCompleted += (sender, r) => { result = r; completed.Set(); };
                SynchronizationContext previous = SynchronizationContext.Current;
                // Set only around the start call, the way the window starts a run from the UI
                // thread; finally restores the old context even if SaveZipFile throws.
                SynchronizationContext.SetSynchronizationContext(new ImmediateSynchronizationContext());
                try
                {
                    zip.SaveZipFile();
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(previous);
                }
                // Has no timeout, so a run that never raises the completed event hangs the test.
                completed.Wait();
            }
            return result;
        }

        // Entry name to content.
        private static Dictionary<String, String> ReadZip(FileInfo zipFile)
        {
            Dictionary<String, String> entries = new Dictionary<String, String>();
            using (ZipFile file = new ZipFile(zipFile.FullName))
            {
                foreach (ZipEntry entry in file)
                {
                    using (StreamReader reader = new StreamReader(file.GetInputStream(entry)))
                    {
                        // Dictionary.Add throws on a repeated name, so a zip with a duplicate
                        // entry fails the test here.
                        entries.Add(entry.Name, reader.ReadToEnd());
                    }
                }
            }
            return entries;
        }
        #endregion

        [Fact]
        public void AddDirectory_PacksFolderUnderBasePathWithItsName()
        {
            WriteFile(@"Data/a.txt", "A");
            WriteFile(@"Data/sub/b.txt", "B");
            ZipArchive zip = new ZipArchive(ZipPath());
            zip.AddDirectory(Folder("Data"), "Backup");

            Assert.Equal(ZipArchiveResult.Ok, Run(zip));

            Dictionary<String, String> entries = ReadZip(ZipPath());
            Assert.Equal(2, entries.Count);
            // The folder's own name sits under the base path, and entry names use forward slashes.
            Assert.Equal("A", entries["Backup/Data/a.txt"]);
            Assert.Equal("B", entries["Backup/Data/sub/b.txt"]);
        }

        /// <summary>
        /// Data has no file at its top level, yet the entry keeps OnlySub; an empty base path adds
        /// no prefix, and "Backup" adds one.
        /// </summary>
        [Theory]
        [InlineData("", "OnlySub/inner/c.txt")]
        [InlineData("Backup", "Backup/OnlySub/inner/c.txt")]
        public void AddDirectory_FolderWithOnlySubfoldersKeepsItsName(String basePath, String expectedEntry)
        {
            WriteFile(@"OnlySub/inner/c.txt", "C");
            ZipArchive zip = new ZipArchive(ZipPath());
            zip.AddDirectory(Folder("OnlySub"), basePath);

            Run(zip);

            Assert.Equal(new[] { expectedEntry }, ReadZip(ZipPath()).Keys);
        }

        [Fact]
        public void AddFile_PacksAtRootOrUnderBaseAndFolderEntryWins()
        {
            FileInfo root = WriteFile("root.txt", "R");
            FileInfo doc = WriteFile("doc.txt", "D");
            FileInfo inFolder = WriteFile(@"Data/a.txt", "A");
            ZipArchive zip = new ZipArchive(ZipPath());
            zip.AddDirectory(Folder("Data"), "");
            zip.AddFile(root, "");
            zip.AddFile(doc, "Docs");
            // a.txt is already under Data from AddDirectory, so this call adds no second entry.
            zip.AddFile(inFolder, "Other");

            Run(zip);

            // Sorted with an ordinal comparer because the order of entries in the zip is not
            // asserted.
            Assert.Equal(new[] { "Data/a.txt", "Docs/doc.txt", "root.txt" }, ReadZip(ZipPath()).Keys.OrderBy(k => k, StringComparer.Ordinal));
            // The later AddFile of a.txt is logged with its full path instead of being packed
            // under Other.
            Assert.Contains(zip.GetErrorLog().Cast<String>(), e => e.Contains(inFolder.FullName) && e.Contains("already archived"));
        }

        [Fact]
        public void ExcludeDirectory_LeavesFolderOut()
        {
            WriteFile(@"Data/a.txt", "A");
            WriteFile(@"Data/skip/b.txt", "B");
            ZipArchive zip = new ZipArchive(ZipPath());
            zip.AddDirectory(Folder("Data"), "");
            zip.ExcludeDirectory(Folder(@"Data/skip"));

            Run(zip);

            // GetFilesArchivable holds full paths, and nothing under the excluded skip folder is
            // in it.
            Assert.Equal(new[] { Path.Combine(Folder("Data").FullName, "a.txt") }, zip.GetFilesArchivable());
            Assert.Equal(new[] { "Data/a.txt" }, ReadZip(ZipPath()).Keys);
        }

        [Fact]
        public void Progress_ReportsPreparingThenEachFile()
        {
            FileInfo first = WriteFile("1.txt", "1");
            FileInfo second = WriteFile("2.txt", "2");
            ZipArchive zip = new ZipArchive(ZipPath());
            zip.AddFile(first, "");
            zip.AddFile(second, "");
            List<ZipArchiveProgress> steps = new List<ZipArchiveProgress>();
            zip.ZipArchiveProgressChanged += (sender, p) => steps.Add(p);

            Run(zip);

            Assert.Equal(3, steps.Count);
            Assert.Equal(ZipArchiveProgressStage.Preparing, steps[0].Stage);
            Assert.Equal(new[] { ZipArchiveProgressStage.Zipping, ZipArchiveProgressStage.Zipping }, steps.Skip(1).Select(p => p.Stage));
            Assert.Equal(new[] { 0, 1 }, steps.Skip(1).Select(p => p.FileIndex));
            Assert.Equal(new[] { 2, 2 }, steps.Skip(1).Select(p => p.FileCount));
            // Progress is the percent of files already packed: for file 0 of 2 it is 0, and for
            // file 1 it is 1 * 100 / 2 = 50.
            Assert.Equal(new[] { 0, 50 }, steps.Skip(1).Select(p => p.Progress));
            Assert.Equal(new[] { first.FullName, second.FullName }, steps.Skip(1).Select(p => p.FileName));
        }

        [Fact]
        public void CancelZip_DuringRunEndsCanceledWithoutZip()
        {
            WriteFile("1.txt", "1");
            WriteFile("2.txt", "2");
            ZipArchive zip = new ZipArchive(ZipPath());
            zip.AddDirectory(_temp, "");
            zip.ZipArchiveProgressChanged += (sender, p) =>
            {
                // Cancels at the first Zipping report; the immediate context lets the cancel land
                // before the next file.
                if (p.Stage == ZipArchiveProgressStage.Zipping)
                    zip.CancelZip();
            };

            Assert.Equal(ZipArchiveResult.Canceled, Run(zip));
            // A canceled run leaves no zip file behind.
            Assert.False(File.Exists(ZipPath().FullName));
        }

        [Fact]
        public void MissingSources_AreLoggedAndTheRestIsPacked()
        {
            WriteFile("a.txt", "A");
            FileInfo missingFile = new FileInfo(Path.Combine(_temp.FullName, "missing.txt"));
            ZipArchive zip = new ZipArchive(ZipPath());
            zip.AddDirectory(Folder("NoSuchFolder"), "");
            zip.AddFile(missingFile, "");
            // A folder given as a file is denied on open, as a file without read rights is.
            DirectoryInfo denied = Directory.CreateDirectory(Folder("Denied").FullName);
            zip.AddFile(new FileInfo(denied.FullName), "");
            zip.AddFile(new FileInfo(Path.Combine(_temp.FullName, "a.txt")), "");

            // Missing or unreadable sources do not fail the run; they are only logged.
            Assert.Equal(ZipArchiveResult.Ok, Run(zip));

            Assert.Equal(new[] { "a.txt" }, ReadZip(ZipPath()).Keys);
            // Three entries: the missing folder, the missing file and the folder opened as a file;
            // a.txt still packs.
            Assert.Equal(3, zip.GetErrorLog().Count);
            Assert.Contains(zip.GetErrorLog().Cast<String>(), e => e.Contains(denied.FullName));
            Assert.Contains(zip.GetErrorLog().Cast<String>(), e => e.Contains("NoSuchFolder"));
            Assert.Contains(zip.GetErrorLog().Cast<String>(), e => e.Contains(missingFile.FullName));
        }

        [Fact]
        public void ZipInMissingFolder_IsLoggedAndNotWritten()
        {
            FileInfo zipFile = new FileInfo(Path.Combine(_temp.FullName, "NoSuchFolder", "out.zip"));
            ZipArchive zip = new ZipArchive(zipFile);
            zip.AddFile(WriteFile("a.txt", "A"), "");

            // A zip path in a folder that does not exist ends the run with Error, not with a
            // thrown exception.
            Assert.Equal(ZipArchiveResult.Error, Run(zip));

            Assert.Contains("Directory Not Found", zip.GetErrorLog()[0]);
            Assert.False(File.Exists(zipFile.FullName));
        }

        [Fact]
        public void ZipPathThatCannotBeOpened_EndsWithErrorAndIsLogged()
        {
            // A folder in place of the zip file is denied on open, as a read-only target is.
            DirectoryInfo target = Directory.CreateDirectory(ZipPath().FullName);
            ZipArchive zip = new ZipArchive(ZipPath());
            zip.AddFile(WriteFile("a.txt", "A"), "");

            // An open that is denied gives Error, not DiskFullError, and the log names the target
            // path.
            Assert.Equal(ZipArchiveResult.Error, Run(zip));

            Assert.Contains(target.FullName, zip.GetErrorLog()[0]);
        }

        [Fact]
        public void ClearDirectories_LetsTheSameInstancePackANewSet()
        {
            FileInfo oldFile = WriteFile(@"Old/a.txt", "A");
            WriteFile(@"New/b.txt", "B");
            ZipArchive zip = new ZipArchive(ZipPath());
            zip.AddDirectory(Folder("Old"), "");
            zip.AddFile(oldFile, "");
            // Adding a file that is already packed through Old logs an entry, so this run leaves
            // the error log non-empty.
            Run(zip);
            Assert.NotEmpty(zip.GetErrorLog());

            // Removes the Old sources; the second run writes the same out.zip path again.
            zip.ClearDirectories();
            zip.AddDirectory(Folder("New"), "");
            Run(zip);

            Assert.Equal(new[] { "New/b.txt" }, ReadZip(ZipPath()).Keys);
            // The log from the first run does not carry over into the second.
            Assert.Empty(zip.GetErrorLog());
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Windows;

namespace PackageIt
{
    public partial class MainWindow : Window
    {
        #region Private Fields
        // Kept for the window's life: it only hides when closed, so it can be shown again.
        private ErrorLog _errorLog;
        private ZipArchive _zipArchive;
        #endregion

        public MainWindow()
        {
            InitializeComponent();
            // Made after this window, so that this one is the application's main window.
            _errorLog = new ErrorLog();
        }

        #region Buttons
        private void button_Package_Click(object sender, RoutedEventArgs e)
        {
            if (_zipArchive != null && _zipArchive.IsProcessing)
                return;

            // new FileInfo("") throws, so an empty field stops here.
            if (textbox_ZipFile.Text.Trim() == "")
            {
                textblock_Status.Text = "Enter the zip file to write.";
                return;
            }

            _zipArchive = new ZipArchive(new FileInfo(textbox_ZipFile.Text.Trim()));
            foreach (String line in Lines(textbox_Sources.Text))
            {
                // Any line that is not an existing folder is taken as a file; ZipArchive logs a
                // file that does not exist.
                if (Directory.Exists(line))
                    _zipArchive.AddDirectory(new DirectoryInfo(line), textbox_BasePath.Text.Trim());
                else
                    _zipArchive.AddFile(new FileInfo(line), textbox_BasePath.Text.Trim());
            }
            foreach (String line in Lines(textbox_Excludes.Text))
            {
                _zipArchive.ExcludeDirectory(new DirectoryInfo(line));
            }

            _zipArchive.ZipArchiveProgressChanged += zipArchive_ProgressChanged;
            _zipArchive.ZipArchiveCompleted += zipArchive_Completed;
            _zipArchive.SaveZipFile();
        }

        private void button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (_zipArchive != null)
                _zipArchive.CancelZip();
        }

        private void button_ErrorLog_Click(object sender, RoutedEventArgs e)
        {
            _errorLog.Show();
        }
        #endregion

        #region ZipArchive Events
        private void zipArchive_ProgressChanged(Object sender, ZipArchiveProgress progress)
        {
            progressbar_Progress.Value = progress.Progress;
            if (progress.Stage == ZipArchiveProgressStage.Zipping)
                textblock_Status.Text = String.Format("Zipping file {0} of {1}: {2}", progress.FileIndex + 1, progress.FileCount, progress.FileName);
            else
                textblock_Status.Text = progress.Stage.ToString();
        }

        private void zipArchive_Completed(Object sender, ZipArchiveResult result)
        {
            textblock_Status.Text = String.Format("{0}: {1} files in {2}", result, _zipArchive.GetFilesArchivable().Count, _zipArchive.GetProcessingTime());

            StringCollection log = _zipArchive.GetErrorLog();
            String[] entries = new String[log.Count];
            log.CopyTo(entries, 0);
            _errorLog.textbox_ErrorLog.Text = String.Join(Environment.NewLine, entries);
            if (log.Count > 0)
                _errorLog.Show();
        }
        #endregion

        /// <summary>
        /// Without this the hidden error-log window would keep the program running.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _errorLog.ApplicationClose();
        }

        // The non-blank lines of a multi-line TextBox, trimmed.
        private static IEnumerable<String> Lines(String text)
        {
            foreach (String line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Trim() != "")
                    yield return line.Trim();
            }
        }
    } // public class MainWindow
} // namespace PackageIt

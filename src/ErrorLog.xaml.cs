using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace PackageIt
{
    public partial class ErrorLog : Window
    {
        private bool isClosingApplication = false;

        public ErrorLog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Call this method to really close this window.
        /// </summary>
        public void ApplicationClose()
        {
            // Must be set before Close, otherwise Window_Closing cancels and only hides the
            // window.
            isClosingApplication = true;
            Close();
        }

        /// <summary>
        /// Hide the window instead of closing it, but only if the application isn't closing.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                if (!isClosingApplication)
                {
                    // Cancelling keeps this window alive so it can be shown again.
                    e.Cancel = true;
                    // Hide is queued at Background priority rather than called here, so it runs
                    // after this Closing handler returns and the cancelled close is finished.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new System.Windows.Threading.DispatcherOperationCallback(delegate
                        {
                            // To avoid a InvalidOperationException:
                            // Cannot set Visibility or call Close on a Window whose OwnerWindow belongs to a different thread!

                            Hide();
                            return null;
                        }), null);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
                // Rethrown so the error still propagates after being shown.
                throw;
            }
        }
    } // public class ErrorLog
} // namespace PackageIt

/*
 * Catches exceptions that escape the app, appends each one with a timestamp to an error log, and
 * shows its message in an error dialog. Install must be called with the Application so that both
 * the WPF dispatcher event and the AppDomain event are hooked. Only dispatcher exceptions are
 * marked handled. AppDomain exceptions are logged and shown, but that event cannot stop the
 * process from ending.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace ElteDor.App.Common
{
    public static class GlobalExceptionHandler
    {
        /// <summary>
        /// The log resolves to the roaming ApplicationData folder, for example
        /// %APPDATA%\QLKD\error.log.
        /// </summary>
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QLKD", "error.log");

        public static void Install(Application application)
        {
            application.DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogAndShow(e.Exception);
            // Marking the exception handled keeps the WPF app running after the dialog closes.
            e.Handled = true;
        }

        private static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is not always an Exception; in that case the cast yields null, so
            // the log entry has an empty body and the dialog shows no message.
            LogAndShow(e.ExceptionObject as Exception);
        }

        private static void LogAndShow(Exception exception)
        {
            var entry = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}\n\n", DateTime.Now, exception);
            try
            {
                var dir = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.AppendAllText(LogPath, entry);
            }
            catch
            {
            }
            MessageBox.Show(
                "Đã xảy ra lỗi:\n\n" + exception?.Message + "\n\nChi tiết đã lưu tại:\n" + LogPath,
                "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

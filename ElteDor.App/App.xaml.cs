/*
 * Drives application startup. It installs a global exception handler and initializes the shared
 * services, then awaits one licence verification. If the licence is still not activated, a modal
 * activation window must succeed or the app shuts down. After that, a timer repeats verification
 * every four hours. A modal login then runs, and only a successful login with a non-null user
 * records the current user in ActivityContext and opens the main window.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using ElteDor.App.Common;
using ElteDor.App.ViewModels;
using ElteDor.App.Views;
using ElteDor.App.Views.License;
using ElteDor.App.Views.SystemScreens;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App
{
    public partial class App : Application
    {
        private static readonly TimeSpan PeriodicVerifyInterval = TimeSpan.FromHours(4);
        private DispatcherTimer _licenseVerifyTimer;

        /// <summary>
        /// Async void lets startup await verification before deciding whether activation is needed;
        /// the windows below are shown only after that await completes.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            GlobalExceptionHandler.Install(this);
            AppServices.Initialize();

            // Awaited so that the IsActivated check below sees the outcome of this verification.
            await AppServices.LicenseService.RunPeriodicVerifyAsync();

            if (!AppServices.LicenseService.IsActivated())
            {
                bool activated = ShowActivationWindow();
                if (!activated)
                {
                    Shutdown();
                    return;
                }
            }

            StartPeriodicVerifyTimer();
            ShowLoginThenMainWindow();
        }

        /// <summary>
        /// Returns true only when the view model raises ActivationSucceeded; closing the window any
        /// other way leaves the flag false.
        /// </summary>
        private bool ShowActivationWindow()
        {
            var viewModel = new ActivationViewModel(AppServices.LicenseService);
            var window = new ActivationWindow { DataContext = viewModel };

            bool activated = false;
            viewModel.ActivationSucceeded += (_, __) =>
            {
                activated = true;
                window.DialogResult = true;
                window.Close();
            };

            window.ShowDialog();
            return activated;
        }

        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so the handler can show message boxes and modal
        /// windows directly.
        /// </summary>
        private void StartPeriodicVerifyTimer()
        {
            _licenseVerifyTimer = new DispatcherTimer { Interval = PeriodicVerifyInterval };
            _licenseVerifyTimer.Tick += async (_, __) =>
            {
                await AppServices.LicenseService.RunPeriodicVerifyAsync();
                if (!AppServices.LicenseService.IsActivated())
                {
                    // Stopped first because modal dialogs pump messages, which would otherwise let
                    // further ticks fire and stack more activation prompts; it restarts only after
                    // a successful reactivation.
                    _licenseVerifyTimer.Stop();
                    MessageBox.Show("Giấy phép sử dụng đã hết hạn hoặc không còn hợp lệ. Vui lòng kích hoạt lại.",
                        "Hết hạn bản quyền", MessageBoxButton.OK, MessageBoxImage.Warning);

                    bool activated = ShowActivationWindow();
                    if (activated)
                    {
                        _licenseVerifyTimer.Start();
                    }
                    else
                    {
                        Shutdown();
                    }
                }
            };
            _licenseVerifyTimer.Start();
        }

        private void ShowLoginThenMainWindow()
        {
            var loginViewModel = new LoginViewModel();
            var loginWindow = new LoginWindow { DataContext = loginViewModel };

            User authenticatedUser = null;
            loginViewModel.LoginSucceeded += (_, __) =>
            {
                authenticatedUser = loginViewModel.AuthenticatedUser;
                loginWindow.DialogResult = true;
                loginWindow.Close();
            };

            // Cancelling the dialog or succeeding without a user both end the application.
            if (loginWindow.ShowDialog() != true || authenticatedUser == null)
            {
                Shutdown();
                return;
            }

            // The display name falls back to the username when it is null.
            ActivityContext.SetCurrentUser(authenticatedUser.Id, authenticatedUser.DisplayName ?? authenticatedUser.Username);

            var mainViewModel = new MainViewModel(authenticatedUser);
            var mainWindow = new Shell.MainWindow { DataContext = mainViewModel };
            MainWindow = mainWindow;
            mainWindow.Show();

            // Set only once the main window is shown, so from here closing the last window ends
            // the app.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
        }
    }
}

/*
 * Handles sign-in, or creates the first manager account when no user exists yet. IsFirstRun is
 * fixed at construction from AuthService.HasAnyUser. SubmitCommand passes the PasswordBox so the
 * password is read from it at submit time. On success AuthenticatedUser is set before
 * LoginSucceeded is raised; validation failures and AuthException end in ErrorMessage instead.
 */
using System;
using System.Windows.Controls;
using ElteDor.App.Common;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels
{
    public class LoginViewModel : ObservableObject
    {
        private string _username;
        private string _displayName;
        private string _errorMessage;
        private bool _isFirstRun;

        public LoginViewModel()
        {
            IsFirstRun = !AppServices.AuthService.HasAnyUser();
            // If the command parameter is not a PasswordBox, the password is treated as empty and
            // the submit fails validation.
            SubmitCommand = new RelayCommand(param => Submit(param as PasswordBox));
        }

        public bool IsFirstRun
        {
            get => _isFirstRun;
            private set => SetProperty(ref _isFirstRun, value);
        }

        public string Username
        {
            get => _username;
            set => SetProperty(ref _username, value);
        }

        public string DisplayName
        {
            get => _displayName;
            set => SetProperty(ref _displayName, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        public RelayCommand SubmitCommand { get; }

        public User AuthenticatedUser { get; private set; }

        public event EventHandler LoginSucceeded;

        private void Submit(PasswordBox passwordBox)
        {
            // Clears any earlier message so a stale error does not stay visible after a new
            // attempt.
            ErrorMessage = null;
            var password = passwordBox?.Password ?? string.Empty;

            // A password made only of spaces is rejected here. The username is trimmed before use,
            // but the password is passed unchanged.
            if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(password))
            {
                ErrorMessage = "Vui lòng nhập đầy đủ tên đăng nhập và mật khẩu.";
                return;
            }

            try
            {
                if (IsFirstRun)
                {
                    if (password.Length < AuthService.MinPasswordLength)
                    {
                        ErrorMessage = "Mật khẩu phải có ít nhất 6 ký tự.";
                        return;
                    }
                    AuthenticatedUser = AppServices.AuthService.CreateFirstManager(
                        Username.Trim(), password,
                        string.IsNullOrWhiteSpace(DisplayName) ? Username.Trim() : DisplayName.Trim());
                }
                else
                {
                    var user = AppServices.AuthService.Authenticate(Username.Trim(), password);
                    if (user == null)
                    {
                        ErrorMessage = "Sai tên đăng nhập hoặc mật khẩu.";
                        return;
                    }
                    AuthenticatedUser = user;
                }

                LoginSucceeded?.Invoke(this, EventArgs.Empty);
            }
            catch (AuthException ex)
            {
                // Only AuthException is turned into a message; any other exception leaves this
                // method.
                ErrorMessage = ex.Message;
            }
        }
    }
}

using System;
using System.Windows;
using Docker.ApiServices.Registries;
using Docker.Core;

namespace Docker.WPF.Registries
{
    /// <summary>
    /// Signs in to the registry with a user name and password. An account with two-factor
    /// authentication is then asked for its code, checked on the next click. Closes once signed in.
    /// </summary>
    public partial class LoginWindow
    {
        private readonly IRegistry _registry;
        private readonly IUsernameValidator _usernameValidator;
        /// <summary>
        /// Once set, it stays set; the window never returns to the password step.
        /// </summary>
        private bool _secondFactor;

        public LoginWindow(IRegistry registry, IUsernameValidator usernameValidator)
        {
            _registry = registry;
            _usernameValidator = usernameValidator;
            InitializeComponent();
        }

        private async void OnSignIn(object sender, RoutedEventArgs e)
        {
            // In the code step the user name is not validated again. A null or empty error lets
            // the sign-in proceed.
            var error = _secondFactor ? null : _usernameValidator.UsernameError(UserName.Text);
            if (!string.IsNullOrEmpty(error))
            {
                ErrorText.Text = error;
                return;
            }

            ErrorText.Text = "";
            // Disabled during the call so a second click cannot start a parallel sign-in; the
            // finally enables it again on every outcome.
            SignInButton.IsEnabled = false;
            try
            {
                // The code step uses the retrying verification; the password is read only in the
                // first step.
                var status = _secondFactor
                    ? await _registry.Verify2FACodeWithRetry(Code.Text)
                    : await _registry.LogIn(new Credential(UserName.Text, Password.Password));
                switch (status.Type)
                {
                    case RegistryStatus.EType.Success:
                        Close();
                        break;
                    case RegistryStatus.EType.SecondFactorRequired:
                        _secondFactor = true;
                        CredentialsPanel.Visibility = Visibility.Collapsed;
                        CodePanel.Visibility = Visibility.Visible;
                        Code.Focus();
                        break;
                    default:
                        // Any other status shows its error and keeps the current step, so the user
                        // can try again.
                        ErrorText.Text = status.Error;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are shown here because nothing awaits this async void handler to
                // catch them.
                ErrorText.Text = ex.Message;
            }
            finally
            {
                SignInButton.IsEnabled = true;
            }
        }
    }
}

/*
 * Shows a password prompt and connects it to a password view model. The constructor subscribes the
 * view model's handlers to this control's entered, cancelled and switch-toggled events, and
 * subscribes this control to the view model's failure event. Completing the entry sends the typed
 * text out, and failure reports come back to clear the entry, refocus it and update the message.
 */
using SuperWingman.Graphics;
using SuperWingman.ViewModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.Views.RemotePassword
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PasswordPrompt : ContentView
    {
        private readonly PasswordViewModel _PasswordViewModel;
        public PasswordPrompt(PasswordViewModel passwordViewModel)
        {
            InitializeComponent();
            _PasswordViewModel = passwordViewModel;
            // The Invoke calls below rely on these subscriptions, since they raise the events
            // without a null check.
            PasswordEntered += _PasswordViewModel.OnPasswordEntered;
            PasswordCancelled += _PasswordViewModel.OnPasswordCancelled;
            PasswordSwitchToggled += _PasswordViewModel.OnPasswordSwitchToggled;
            _PasswordViewModel.PasswordFailed += OnPasswordFailed;
            PasswordEntry.Completed += OnPasswordEntered;
        }

        public void ShowPasswordScreen()
        {
            InfoLabel.Text = "Unit requires a password";
            PasswordEntry.Text = string.Empty;
            PasswordEntry.Focus();
        }

        public event EventHandler PasswordEntered;
        private void OnPasswordEntered(object sender, EventArgs args)
        {
            PasswordEntry.Unfocus();
            // The entered text is passed as the sender, so the view model's handler reads the
            // password from sender rather than from this control.
            PasswordEntered.Invoke(PasswordEntry.Text, new EventArgs());
            // Clearing happens after the invoke, so the handler has already received the text
            // before the entry is emptied.
            PasswordEntry.Text = string.Empty;
        }

        public event EventHandler PasswordCancelled;
        private void OnPasswordCancelled(object sender, EventArgs args)
        {
            HidePasswordScreen();
            PasswordCancelled.Invoke(this, args);
        }

        public event EventHandler<ToggledEventArgs> PasswordSwitchToggled;
        private void OnPasswordSwitchToggled(object sender, ToggledEventArgs args)
        {
            PasswordSwitchToggled.Invoke(this, args);
        }

        private void OnPasswordFailed(object sender, EventArgs args)
        {
            PasswordEntry.Text = string.Empty;
            PasswordEntry.Focus();
            // The view model passes its reason as the sender. Only a boxed true shows the
            // "requires a password" message; false, null or any non-bool shows "Incorrect
            // Password."
            if ((sender is bool) && (bool)sender)
            {
                InfoLabel.Text = "Unit requires a password";
            }
            else
            {
                InfoLabel.Text = "Incorrect Password.";
            }
        }

        /// <summary>
        /// Cancelling calls this before raising its event. Unlike the failure path, it leaves the
        /// entry unfocused and the label unchanged.
        /// </summary>
        internal void HidePasswordScreen()
        {
            PasswordEntry.Text = string.Empty;
            PasswordEntry.Unfocus();
        }
    }
}

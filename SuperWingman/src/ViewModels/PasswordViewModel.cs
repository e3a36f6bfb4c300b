/*
 * Passes password actions from the view to an IConnectionModel and reports failed passwords back
 * to the view. The view calls the internal On* methods, which raise events the constructor
 * subscribed to model handlers. The model's PasswordFailed is re-raised as this class's
 * PasswordFailed.
 */
using System;
using SuperWingman.Models.Connection;
using Xamarin.Forms;

namespace SuperWingman.ViewModels
{
    public class PasswordViewModel
    {
        private readonly IConnectionModel _ConnectionModel;
        public PasswordViewModel(IConnectionModel connectionModel)
        {
            _ConnectionModel = connectionModel;

            // When a button is pressed, have the connection model process it
            PasswordCancelled += _ConnectionModel.OnPasswordCancelled;
            PasswordEntered += _ConnectionModel.OnPasswordEntered;
            PasswordSwitchToggled += _ConnectionModel.OnPasswordSwitchToggled;

            _ConnectionModel.PasswordFailed += OnPasswordFailed;
        }

        public event EventHandler PasswordEntered;
        public event EventHandler PasswordCancelled;
        public event EventHandler PasswordFailed;
        public event EventHandler<ToggledEventArgs> PasswordSwitchToggled;

        private void OnPasswordFailed(object sender, EventArgs args)
        {
            // Failure keeps the model's sender, as does PasswordEntered. Cancel and switch toggle
            // pass this view model instead.
            PasswordFailed(sender, args);
        }

        internal void OnPasswordCancelled(object sender, EventArgs e)
        {
            PasswordCancelled(this, e);
        }
        internal void OnPasswordEntered(object sender, EventArgs e)
        {
            PasswordEntered(sender, e);
        }

        internal void OnPasswordSwitchToggled(object sender, ToggledEventArgs e)
        {
            PasswordSwitchToggled(this, e);
        }
    }
}

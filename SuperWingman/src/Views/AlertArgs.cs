/*
 * Carries an alert's title, message and optional button text and callbacks as event data; which
 * constructor is used decides the kind of dialog.
 */
using System;

namespace SuperWingman.Views
{
    public class AlertArgs : EventArgs
    {
        /// <summary>
        /// Plain notice: both callbacks stay null, and the button reads "OK" unless other text is
        /// given.
        /// </summary>
        public AlertArgs(string title, string message, string buttonText = "OK")
        {
            Title = title;
            Message = message;
            ButtonText = buttonText;
        }
        /// <summary>
        /// Only this form sets IsLoadingDialog; ButtonText and OnOK stay null.
        /// </summary>
        public AlertArgs(string title, string message, Action cancelAction)
        {
            Title = title;
            Message = message;
            OnCancel = cancelAction;
            IsLoadingDialog = true;
        }
        public AlertArgs(string title, string message, string buttonText, Action okAction, Action cancelAction)
        {
            Title = title;
            Message = message;
            ButtonText = buttonText;
            OnOK = okAction;
            OnCancel = cancelAction;
        }

        public string Title { get; }

        public string Message { get; }

        public string ButtonText { get; }

        public Action OnCancel { get; }

        public Action OnOK { get; }

        public bool IsLoadingDialog { get; }
    }
}

/*
 * Shows the app's alert, loading and confirmation dialogs on Android for shared code through the
 * DependencyService. Each Show method posts its work to the main thread, closes any dialog it is
 * still tracking, then builds a new AlertDialog on MainActivity.Instance. The new dialog is stored
 * as the one to close next time. The Show calls return before the dialog appears, and a later call
 * replaces an earlier one.
 */
using System;
using Xamarin.Forms;
using SuperWingman.Utilities;
using Android.App;
using Android.Content;
using Android.Views;

[assembly: Dependency(typeof(SuperWingman.Droid.DependencyServices.UIAlertProvider))]
namespace SuperWingman.Droid.DependencyServices
{
    public class UIAlertProvider : IAlertService
    {
        /// <summary>
        /// Holds the most recently shown dialog, which may already be closed if the user pressed
        /// one of its buttons.
        /// </summary>
        private AlertDialog _dialog;

        public void HideAlert()
        {
            // The IsShowing check skips dialogs that were already closed by a button. Any
            // exception from Dismiss is ignored, and the reference is cleared in every case.
            if (_dialog != null && _dialog.IsShowing)
            {
                try
                {
                    _dialog.Dismiss();
                }
                catch (Exception)
                {
                }
            }

            _dialog = null;
        }

        public void ShowAlert(string title, string msg)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                HideAlert();

                AlertDialog.Builder alert = new AlertDialog.Builder(MainActivity.Instance);
                alert.SetTitle(title);
                alert.SetMessage(msg);
                // With cancel turned off, only the OK button closes this dialog, and that button
                // runs no callback.
                alert.SetCancelable(false);
                alert.SetNeutralButton("OK", (sender, e) => { });

                _dialog = alert.Create();
                _dialog.Show();
            });
        }

        public void ShowLoadingDialog(string title, string message, Action onCancel)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                HideAlert();

                AlertDialog.Builder alert = new AlertDialog.Builder(MainActivity.Instance);
                alert.SetTitle(title);
                alert.SetMessage(message);
                // Closing the dialog with the back key does not run onCancel, because only the
                // Cancel button's handler calls it.
                alert.SetCancelable(true);
                alert.SetNegativeButton("Cancel", (sender, e) =>
                {
                    onCancel?.Invoke();
                });

                _dialog = alert.Create();
                _dialog.Show();
            });
        }

        public void ShowConfirmationDlg(string title, string message, Action onOK, Action onCancel)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                HideAlert();

                AlertDialog.Builder alert = new AlertDialog.Builder(MainActivity.Instance);
                alert.SetTitle(title);
                alert.SetMessage(message);
                alert.SetCancelable(true);
                // OK is placed in the neutral button slot, with Cancel in the negative slot.
                alert.SetNeutralButton("OK", (sender, e) =>
                {
                    onOK?.Invoke();
                });
                alert.SetNegativeButton("Cancel", (sender, e) =>
                {
                    onCancel?.Invoke();
                });

                _dialog = alert.Create();
                _dialog.Show();
            });
        }
    }
}

/*
 * Contract for showing alerts and confirmation or loading dialogs, with callbacks for cancel and,
 * on confirmations, for OK.
 */
namespace SuperWingman.Utilities
{
    using System;

    public interface IAlertService
    {
        void ShowAlert(string title, string message);

        void HideAlert();

        void ShowConfirmationDlg(string title, string message, Action onOK, Action onCancel);

        void ShowLoadingDialog(string title, string message, Action onCancel);
    }
}

/*
 * Holds the file-transfer view. WaitingText switches between a waiting indicator and the exit
 * controls, and ExitFTM asks the stored MidiController to leave file transfer mode.
 */
using System;
using System.Windows.Input;
using SuperWingman.MidiCommunication;
using SuperWingman.Graphics;
using Xamarin.Forms;

namespace SuperWingman.Views.FileTransfer
{
    public partial class FileTransfer : ContentView
    {
        private MidiController _mc;
        public FileTransfer(ICommand connectionBtnCommand, ConnectionStatus status, MidiController controller)
        {

            InitializeComponent();

            // ExitFTM dereferences this field without a check, so the controller passed in must
            // not be null.
            _mc = controller;
        }

        public void WaitingText(bool show)
        {
            // True shows GoingBack and hides both exit controls; false reverses all three.
            if (show)
            {
                GoingBack.IsVisible = true;
                Exit.IsVisible = false;
                ExitLabel.IsVisible = false;
            }
            else // if false, it means the transfer is complete and we can allow the user to exit
            {
                GoingBack.IsVisible = false;
                Exit.IsVisible = true;
                ExitLabel.IsVisible = true;
            }
        }

        void ExitFTM(object sender, System.EventArgs e)
        {
            // Exit file transfer mode
            _mc.RequestFileTransferMode(0);
        }
    }
}

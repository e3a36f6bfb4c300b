/*
 * Wraps the inner button btn, re-raising its Pressed and Released as ButtonPressed and
 * ButtonReleased with this view as sender. SelectImage shows the image matching a ConnectionStatus
 * by setting that image's opacity to 1 and the other two to 0.
 */
using System;
using SuperWingman.MidiCommunication;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SuperWingman.Graphics;

namespace SuperWingman.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConnectionButton : ContentView
    {
        /// <summary>
        /// Each event starts with an empty handler, so Invoke needs no null check when nothing has
        /// subscribed.
        /// </summary>
        public event EventHandler ButtonPressed = (a, b) => { };
        public event EventHandler ButtonReleased = (a, b) => { };

        public ConnectionButton()
        {
            InitializeComponent();
            // Subscribing must follow InitializeComponent, because btn is created there.
            btn.Pressed += Btn_Pressed;
            btn.Released += Btn_Released;
        }

        void Btn_Released(object sender, EventArgs e)
        {
            // The sender is this control rather than btn, so subscribers see the ConnectionButton.
            ButtonReleased.Invoke(this, e);
        }

        void Btn_Pressed(object sender, EventArgs e)
        {
            ButtonPressed.Invoke(this, e);
        }

        public void SelectImage(ConnectionStatus status)
        {
            switch (status)
            {
                case ConnectionStatus.Connected:
                    GreenImg.Opacity = 1;
                    OrangeImg.Opacity = 0;
                    WhiteImg.Opacity = 0;
                    break;
                case ConnectionStatus.Connecting:
                    GreenImg.Opacity = 0;
                    OrangeImg.Opacity = 1;
                    WhiteImg.Opacity = 0;
                    break;
                // Any status other than Connected or Connecting shows the white image.
                default:
                    GreenImg.Opacity = 0;
                    OrangeImg.Opacity = 0;
                    WhiteImg.Opacity = 1;
                    break;
            }
        }
    }
}

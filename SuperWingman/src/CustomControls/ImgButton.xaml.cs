/*
 * Wraps the inner button btn and two overlaid images, re-raising the button's press and release as
 * this control's own events with itself as sender. SetImages assigns the pictures and SelectImage
 * shows one of them.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImgButton : ContentView
    {
        /// <summary>
        /// Starting with an empty delegate lets the handlers raise these events without a null
        /// check when nobody has subscribed.
        /// </summary>
        public event EventHandler ButtonPressed = delegate {};
        public event EventHandler ButtonReleased = delegate { };

        public ImgButton()
        {
            InitializeComponent();

            btn.Pressed += Btn_Pressed;
            btn.Released += Btn_Released;
        }

        private void Btn_Released(object sender, EventArgs e)
        {
            ButtonReleased(this, e);
        }

        private void Btn_Pressed(object sender, EventArgs e)
        {
            ButtonPressed(this, e);
        }

        public void SetImages(ImageSource onImage, ImageSource offImage)
        {
            OnImg.Source = onImage;
            OffImg.Source = offImage;
        }

        /// <summary>
        /// Both images stay in the layout, and only their opacity swaps, so true shows OnImg and
        /// false shows OffImg.
        /// </summary>
        public void SelectImage(bool onOff)
        {
            if (onOff)
            {
                OnImg.Opacity = 1;
                OffImg.Opacity = 0;
            }
            else
            {
                OnImg.Opacity = 0;
                OffImg.Opacity = 1;
            }
        }
    }
}

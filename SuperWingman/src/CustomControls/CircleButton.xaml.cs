/*
 * A button that sets its corner radius from its allocated height. With IsCircle true (the
 * default), the radius is half the height and a non-square allocation is re-laid out as a centered
 * square, so the button draws as a circle; with IsCircle false, the corners are rounded by a tenth
 * of the height.
 */
using Xamarin.Forms.Xaml;
using Xamarin.Forms;

namespace SuperWingman.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CircleButton : Button
    {
        public CircleButton()
        {
            InitializeComponent();
        }
        protected override void OnSizeAllocated(double width, double height)
        {
            if (IsCircle)
            {
                this.CornerRadius = (int)(height / 2);
                if (width > height)
                {
                    // The square is centered horizontally; for example, width 100 and height 60
                    // give a 60x60 rectangle at X + 20. When the sides are already equal, neither
                    // branch calls Layout again.
                    Rectangle rect = new Rectangle(X + (width - height) / 2, Y, height, height);
                    this.Layout(rect);
                }
                else if (height > width)
                {
                    Rectangle rect = new Rectangle(X, Y + (height - width) / 2, width, width);
                    this.Layout(rect);
                }
            }
            else
            {
                // For example, a height of 40 gives a radius of 4.
                this.CornerRadius = (int)(0.1 * height);
            }
        }
        public static readonly BindableProperty IsCircleProperty = BindableProperty.Create("IsCircle", typeof(bool), typeof(bool), defaultValue: true);
        public bool IsCircle
        {
            get { return (bool)GetValue(IsCircleProperty); }
            set { SetValue(IsCircleProperty, value); }
        }
    }
}

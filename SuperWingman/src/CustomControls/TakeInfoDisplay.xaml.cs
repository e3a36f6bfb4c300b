/*
 * Shows scene, take and notes entry fields and exposes each field through a read-only property so
 * a containing page can reach the entries directly.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TakeInfoDisplay : ContentView
    {
        public TakeInfoDisplay()
        {
            InitializeComponent();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // After the base layout pass, the take and notes labels are given the scene label's
            // width so all three labels line up.
            TakeLabel.WidthRequest = SceneLabel.Width;
            NotesLabel.WidthRequest = SceneLabel.Width;
        }

        public Entry SceneFieldProp
        {
            get { return SceneField; }
        }

        public Entry TakeFieldProp
        {
            get { return TakeField; }
        }

        public Entry NotesFieldProp
        {
            get { return NotesField; }
        }
    }
}

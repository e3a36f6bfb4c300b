/*
 * Code-behind for a Label subclass whose content is defined in XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.CustomControls
{
    public partial class TakeLabel : Label
    {
        public TakeLabel()
        {
            InitializeComponent();
        }
    }
}

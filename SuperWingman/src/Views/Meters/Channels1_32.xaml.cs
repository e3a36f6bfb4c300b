/*
 * A meter view with no code-behind logic beyond loading its compiled XAML layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.Views.Meters
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Channels1_32 : ContentView
    {
        public Channels1_32()
        {
            InitializeComponent();
        }
    }
}

/*
 * An Editor with an added bindable ReturnKeyType property that defaults to Done, so XAML or
 * bindings can set the return key style; this class itself only stores the value.
 */
using SuperWingman.Graphics;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TakeEditor : Editor
    {
        public TakeEditor()
        {
            InitializeComponent();
        }

        public static readonly BindableProperty ReturnKeyTypeProperty = BindableProperty.Create("ReturnKeyType", typeof(ReturnKeyTypes), typeof(TakeEditor), ReturnKeyTypes.Done);

        /// <summary>
        /// Matches the name the bindable property is registered under above.
        /// </summary>
        public const string ReturnKeyPropertyName = "ReturnKeyType";

        public ReturnKeyTypes ReturnKeyType
        {
            get
            {
                return (ReturnKeyTypes)GetValue(ReturnKeyTypeProperty);
            }
            set
            {
                SetValue(ReturnKeyTypeProperty, value);
            }
        }
    }
}

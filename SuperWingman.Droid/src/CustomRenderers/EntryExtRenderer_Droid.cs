/*
 * Removes the background and padding of the native Android field for Xamarin.Forms Entry controls.
 * It also moves the cursor to the end of the text whenever the field gains focus.
 */
using Android.Content;
using Android.Widget;
using SuperWingman.CustomControls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(Entry), typeof(SuperWingman.Droid.CustomRenderers.EntryExtRenderer_Droid))]
namespace SuperWingman.Droid.CustomRenderers
{
    public class EntryExtRenderer_Droid : EntryRenderer
    {
        public EntryExtRenderer_Droid(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            if (Control != null && e.NewElement != null)
            {
                Control.SetBackgroundColor(Android.Graphics.Color.Transparent);
                Control.SetPadding(0, 0, 0, 0);
            }
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Checking Control.IsFocused means the cursor is moved only when focus is gained, not
            // when it is lost. For example, with the text "abc" the selection goes to index 3.
            if (Control != null && e.PropertyName == "IsFocused" && Control.IsFocused == true)
            {
                ((EditText)Control).SetSelection(Control.Text.Length);
            }
        }
    }
}

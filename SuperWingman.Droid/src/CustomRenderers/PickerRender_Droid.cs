/*
 * Replaces the native background of Xamarin.Forms Picker controls on Android with a plain
 * GradientDrawable whose stroke has zero width and a transparent colour, and removes the padding.
 * The picker then shows no default platform background or inset.
 */
using Android.Content;
using Android.Graphics.Drawables;
using SuperWingman.CustomControls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Picker), typeof(SuperWingman.Droid.CustomRenderers.PickerRender_Droid))]
namespace SuperWingman.Droid.CustomRenderers
{
    public class PickerRender_Droid : PickerRenderer
    {
        public PickerRender_Droid(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                var gd = new GradientDrawable();
                gd.SetStroke(0, Android.Graphics.Color.Transparent);

                Control.SetBackground(gd);
                Control.SetPadding(0, 0, 0, 0);
            }
        }
    }
}

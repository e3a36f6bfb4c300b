/*
 * Replaces the native background of Xamarin.Forms DatePicker controls on Android with a plain
 * GradientDrawable whose stroke has zero width and a transparent colour, and removes the padding.
 * This drops the platform's default background and inset so the page's own layout decides the
 * look.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(DatePicker), typeof(SuperWingman.Droid.CustomRenderers.DatePickerRender_Droid))]
namespace SuperWingman.Droid.CustomRenderers
{
    public class DatePickerRender_Droid : DatePickerRenderer
    {
        public DatePickerRender_Droid(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<DatePicker> e)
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

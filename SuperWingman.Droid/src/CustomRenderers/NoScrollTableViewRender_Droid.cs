/*
 * Renders NoScrollTableView on Android as an ordinary TableView with its scroll bar indicators
 * turned off. Touch dispatch is forwarded to the base class without change, so scrolling itself is
 * still handled by the base renderer.
 */
using Android.Content;
using Android.Views;
using SuperWingman.CustomControls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(NoScrollTableView), typeof(SuperWingman.Droid.CustomRenderers.NoScrollTableViewRender_Droid))]
namespace SuperWingman.Droid.CustomRenderers
{
    public class NoScrollTableViewRender_Droid : TableViewRenderer
    {
        public NoScrollTableViewRender_Droid(Context context) : base(context) { }

        private int _mPosition;

        protected override void OnElementChanged(ElementChangedEventArgs<TableView> e)
        {
            base.OnElementChanged(e);
            // This runs on every element change, so the indicators stay hidden after the renderer
            // is reused for a new element.
            VerticalScrollBarEnabled= false;
            HorizontalScrollBarEnabled= false;
        }

        public override bool DispatchTouchEvent(MotionEvent e)
        {
            return base.DispatchTouchEvent(e);
        }
    }
}

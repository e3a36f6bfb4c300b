/*
 * Declares a ScrollView subclass and a TableView subclass that add no behavior to their base
 * types.
 */
using Xamarin.Forms;

namespace SuperWingman.CustomControls
{
    public class NoBounceScrollView : ScrollView
    {
        public NoBounceScrollView()
        {
        }
    }

    public class NoScrollTableView : TableView
    {
        public NoScrollTableView()
        {

        }

    }
}

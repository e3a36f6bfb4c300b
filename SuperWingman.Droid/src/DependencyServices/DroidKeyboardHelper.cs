/*
 * Lets shared code dismiss the soft keyboard on Android. It closes the keyboard through the input
 * method service and clears focus from the current activity's window.
 */
using SuperWingman.Utilities;
using Android.App;
using Android.Content;
using Android.Views.InputMethods;
using Xamarin.Forms;

[assembly: Dependency(typeof(SuperWingman.Droid.DependencyServices.DroidKeyboardHelper))]
namespace SuperWingman.Droid.DependencyServices
{
    public class DroidKeyboardHelper : IKeyboardHelper
    {
        public void HideKeyboard()
        {
            var context = Forms.Context;
            var inputMethodManager = context.GetSystemService(Android.Content.Context.InputMethodService) as InputMethodManager;
            // Nothing happens when Forms.Context is not an Activity, because both the window token
            // and the decor view come from the activity.
            if (inputMethodManager != null && context is Activity)
            {
                var activity = context as Activity;
                // The token is null when no view has focus.
                var token = activity.CurrentFocus?.WindowToken;
                inputMethodManager.HideSoftInputFromWindow(token, HideSoftInputFlags.None);

                activity.Window.DecorView.ClearFocus();
            }
        }
    }
}

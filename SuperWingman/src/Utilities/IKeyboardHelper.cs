/*
 * Contract with a single operation that hides the keyboard.
 */
namespace SuperWingman.Utilities
{
    public interface IKeyboardHelper
    {
        void HideKeyboard();
    }
}

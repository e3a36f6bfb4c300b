/*
 * Rejects any edit to an Entry whose new text contains a character that
 * TextFilters.ContainsInvalidChannelNameChar flags, by putting the previous text back. The handler
 * is hooked on attach and unhooked on detach, so a detached Entry keeps no reference to it.
 */
using Xamarin.Forms;

namespace SuperWingman.Utilities
{
    /// <summary>
    /// used to prevent certain characters from being entered into the channel name textareas
    /// </summary> 
    public class ChannelNameEntryValidationBehavior : Behavior<Entry>
    {
        protected override void OnAttachedTo(Entry entry)
        {
            entry.TextChanged += OnTextChanged;
            base.OnAttachedTo(entry);
        }

        protected override void OnDetachingFrom(Entry entry)
        {
            entry.TextChanged -= OnTextChanged;
            base.OnDetachingFrom(entry);
        }

        void OnTextChanged(object sender, TextChangedEventArgs args)
        {
            // Null new text is let through without a check; otherwise the rejected edit is undone
            // by restoring OldTextValue.
            if (args.NewTextValue != null && TextFilters.ContainsInvalidChannelNameChar(args.NewTextValue))
            {
                ((Entry) sender).Text = args.OldTextValue;
            }
        }
    }
}

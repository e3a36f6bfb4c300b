/*
 * Does the same work for a multi-line Editor: any edit whose new text contains a character that
 * TextFilters.ContainsInvalidChannelNameChar flags is undone by restoring the previous text. The
 * TextChanged handler lives from attach to detach.
 */
using Xamarin.Forms;

namespace SuperWingman.Utilities
{
    /// <summary>
    /// used to prevent certain characters from being entered into the channel name textareas
    /// </summary> 
    public class ChannelNameValidationBehavior : Behavior<Editor>
    {
        protected override void OnAttachedTo(Editor entry)
        {
            entry.TextChanged += OnTextChanged;
            base.OnAttachedTo(entry);
        }

        protected override void OnDetachingFrom(Editor entry)
        {
            entry.TextChanged -= OnTextChanged;
            base.OnDetachingFrom(entry);
        }

        void OnTextChanged(object sender, TextChangedEventArgs args)
        {
            // Null new text skips the check; a rejected edit writes OldTextValue back.
            if (args.NewTextValue != null && TextFilters.ContainsInvalidChannelNameChar(args.NewTextValue))
            {
                ((Editor) sender).Text = args.OldTextValue;
            }
        }
    }
}

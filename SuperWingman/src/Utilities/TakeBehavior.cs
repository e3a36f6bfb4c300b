/*
 * Behaviors that keep take-number fields to whole numbers from 0 to 32000. Both the Editor and the
 * Entry versions revert any edit that makes the text non-numeric or out of range. For out-of-range
 * numbers, TextFilters also shows an alert. The Entry version also remembers the text from before
 * editing began. When editing completes, it puts that text back if the final value is zero or out
 * of range, because zero is allowed only while typing.
 */
using System;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;

namespace SuperWingman.Utilities
{
    public class TakeValidationBehavior : Behavior<Editor>
    {
        protected override void OnAttachedTo(Editor e)
        {
            e.TextChanged += OnTextChanged;

            base.OnAttachedTo(e);
        }

        protected override void OnDetachingFrom(Editor e)
        {
            e.TextChanged -= OnTextChanged;

            base.OnDetachingFrom(e);
        }

        private void OnTextChanged(object sender, TextChangedEventArgs args)
        {
            if (args.NewTextValue == null) return;

            if (TextFilters.ContainsInvalidTakeChar(args.NewTextValue))
            {
                ((Editor)sender).Text = args.OldTextValue;
            }
        }
    }

    public class TakeEntryValidationBehavior : Behavior<Entry>
    {
        /// <summary>
        /// Set by the first change after attaching or completing, so originalValue keeps the text
        /// from before editing and not later intermediate values.
        /// </summary>
        private bool starting;
        /// <summary>
        /// Marks that Completed has just restored the text, so the TextChanged event that follows
        /// is skipped once.
        /// </summary>
        private bool changedFromCode;
        private string originalValue;
        protected override void OnAttachedTo(Entry e)
        {
            e.TextChanged += OnTextChanged;
            e.Completed += OnTextCompleted;
            starting = false;
            base.OnAttachedTo(e);
        }

        protected override void OnDetachingFrom(Entry e)
        {
            e.TextChanged -= OnTextChanged;
            e.Completed -= OnTextCompleted;
            base.OnDetachingFrom(e);
        }

        private void OnTextChanged(object sender, TextChangedEventArgs args)
        {
            if (changedFromCode)
            {
                changedFromCode = false;
                return;
            }
            if (!starting)
            {
                originalValue = args.OldTextValue;
            }
            starting = true;
            if (args.NewTextValue == null) return;

            if (TextFilters.ContainsInvalidTakeChar(args.NewTextValue))
            {
                ((Entry)sender).Text = args.OldTextValue;
            }
        }

        private void OnTextCompleted(object sender, EventArgs args)
        {
            if (sender is Entry e)
            {
                // For example, typing "0" and pressing Enter: the live check accepts 0, but the
                // final check rejects it and the pre-edit text comes back.
                if (e.Text != null && TextFilters.ContainsInvalidTakeCharFinal(e.Text))
                {
                    changedFromCode = true;
                    e.Text = originalValue;
                }
            }

            // Reset so that the next edit records a fresh pre-edit value.
            starting = false;
            originalValue = "";
        }
    }
}

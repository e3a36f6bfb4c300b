/*
 * Shows one labelled, editable track-name row and reports changes through EditCompleted. Focusing
 * the entry snapshots its text, while unfocusing or EditComplete calls CommitEdit, which raises
 * the event only when the text differs from that snapshot.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SuperWingman.Models;
using SuperWingman.Graphics;
using SuperWingman.Utilities;

namespace SuperWingman.Views.TakeListView
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TakeInfoRow : ViewCell
    {
        public event EventHandler EditCompleted;

        public string RowLabel
        {
            get => RowName.Text;
            private set => RowName.Text = value;
        }

        public EightSeriesSignals TrackId { get; }

        internal Entry TrackEditor => NameContent;

        public TakeInfoRow(double labelWidth, (string, EightSeriesSignals) info)
        {
            InitializeComponent();

            RowName.WidthRequest = labelWidth;
            TrackId = info.Item2;

            RowLabel = info.Item1;
        }

        public void CommitEdit()
        {
            // If the entry was focused holding "Kick" and left unchanged, nothing is raised.
            // Changed to "Snare", the event is raised once, and updating the snapshot stops a
            // second commit from raising it again.
            if (_currentTrackName != TrackEditor.Text)
            {
                EditCompleted(this, new EventArgs());
                _currentTrackName = TrackEditor.Text;
            }
        }

        internal void EditComplete(object sender, EventArgs e)
        {
            CommitEdit();
        }

        void OnFocused(object sender, FocusEventArgs e)
        {
            if (sender is Entry entry)
            {
                _currentTrackName = entry.Text;
            }
        }

        void OnUnfocused(object sender, FocusEventArgs e)
        {
            if (sender is Entry _)
            {
                CommitEdit();
            }
        }

        /// <summary>
        /// Starts empty, so a commit before any focus raises the event whenever the entry holds
        /// text.
        /// </summary>
        string _currentTrackName = string.Empty;
    }
}

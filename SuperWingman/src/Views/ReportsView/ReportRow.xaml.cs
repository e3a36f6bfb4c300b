/*
 * Shows one labelled, length-limited text entry for a single sound report field and raises
 * FieldEdited with that field and the new text when an edit ends with changed text. Focus records
 * the text before editing, and either edit completion or unfocus compares against it.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SuperWingman.Models.SoundReportsModel;

namespace SuperWingman.Views.ReportsView
{
    public partial class ReportRow: ViewCell, IReportRow
    {
        /// <summary>
        /// Snapshot of the entry text taken on focus; starts empty, so a first edit that leaves the
        /// entry blank raises nothing.
        /// </summary>
        private string _PreeditText = string.Empty;

        public ReportRow(string label, SoundReportFields field, int charLen)
        {
            InitializeComponent();
            RowLabel.Text = label;
            Field = field;
            RowContent.MaxLength = charLen;
        }
        public SoundReportFields Field { get; }
        public string Content
        {
            get { return RowContent.Text; }
            set { RowContent.Text = value; }
        }
        /// <summary>
        /// Explicit interface member that just passes through to the cell's own Height.
        /// </summary>
        double IReportRow.Height
        {
            get { return base.Height; }
            set { base.Height = value; }
        }
        public event EventHandler<SoundReportFieldArgs> FieldEdited;
        private void CommitEdit()
        {
            if (_PreeditText != RowContent.Text)
            {
                FieldEdited(this, new SoundReportStringArgs(Field, RowContent.Text));
                // Refreshing the snapshot means that when both Completed and Unfocused fire for
                // one edit, only the first raises the event.
                _PreeditText = RowContent.Text;
            }
        }
        private void OnEditCompleted(object sender, EventArgs e) => CommitEdit();
        public void Enable(bool enable) => RowContent.IsEnabled = enable;
        public void SetDefault() => RowContent.Text = string.Empty;
        private void OnFocused(object sender, FocusEventArgs e)
        {
            if (sender is Entry entry)
                _PreeditText = entry.Text;
        }
        private void OnUnfocused(object sender, FocusEventArgs e)
        {
            if (sender is Entry)
                CommitEdit();
        }
    }
}

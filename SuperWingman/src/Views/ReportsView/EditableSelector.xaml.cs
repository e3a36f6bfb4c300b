/*
 * Shows a labelled report row whose entry holds either typed text or a record-folder marker set by
 * a switch. A marker Content value turns the switch on, and OnRecToggle then raises FieldEdited
 * with the marker. Other values turn the switch off without clearing the entry. Turning the switch
 * off by hand clears and focuses the entry, and the focus snapshot decides whether finishing the
 * edit raises FieldEdited.
 */
using System;
using SuperWingman.Models.SoundReportsModel;
using SuperWingman.Graphics;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.Views.ReportsView
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditableSelector : ViewCell, IReportRow
    {
        /// <summary>
        /// Shown as the entry text while the switch is on; wrapped in angle brackets it becomes the
        /// marker value passed through Content and FieldEdited.
        /// </summary>
        private const string REC_FOLDER = "Record Folder";
        
        /// <summary>
        /// Set just before code turns the switch off, so OnRecToggle can skip clearing and focusing
        /// the entry.
        /// </summary>
        private bool _ToggledInternally;
        /// <summary>
        /// Set by a manual switch-off so the next focus snapshots REC_FOLDER instead of the cleared
        /// text.
        /// </summary>
        private bool _FromToggle;
        private string _PreeditText = string.Empty; 

        public EditableSelector(
            string label,
            SoundReportFields field,
            int charLen)
        {
            InitializeComponent();

            // row label

            RowLabel.Text = label;
            Field = field;

            // content field

            RowContent.MaxLength = charLen;
        }

        // interface impl's

        public SoundReportFields Field { get; }
        
        public string Content
        {
            set
            {
                // Example: "<Record Folder>" shows "Record Folder" and turns the switch on.
                if(value == $"<{REC_FOLDER}>")
                {
                    RowContent.Text = REC_FOLDER;
                    RecFolderSwitch.IsToggled = true;
                }
                else
                {
                    RowContent.Text = value;
                    _ToggledInternally = true;
                    RecFolderSwitch.IsToggled = false;
                }
            }
            get { return RowContent.Text; }
        }

        public event EventHandler<SoundReportFieldArgs> FieldEdited;

        // xaml handler's

        void OnEditCompleted(object sender, EventArgs e)
        {
            // assume new save requested by user at this point

            if(_PreeditText != this.RowContent.Text)
                this.FieldEdited(this, new SoundReportStringArgs(this.Field, RowContent.Text));

            // turn off rec folder toggle switch once when edit is complete
            // just makes it easier for our users to always know when they're
            // using it instead of typing.
            _ToggledInternally = true;
            RecFolderSwitch.IsToggled = false;
        }
       
        public void Enable(bool enable)
        {
            RowContent.IsEnabled = enable;
        }

        public void SetDefault()
        {
            RowContent.Text = string.Empty;
        }

        private void OnFocused(object sender, FocusEventArgs e)
        {
            Entry er = sender as Entry;

            if(er != null)
            {
                // After a manual switch-off the entry is empty, so finishing the edit even with
                // empty text differs from REC_FOLDER and is reported.
                if (!_FromToggle)
                    _PreeditText = er.Text;
                else
                    _PreeditText = REC_FOLDER;

                _FromToggle = false;
            }
        }

        private void OnRecToggle(object sender, ToggledEventArgs e)
        {
            if (e.Value == true)
            {
                if(Device.Idiom != TargetIdiom.Phone)
                    RecFolderSwitch.ThumbColor = Art.TakeListDataLabel;
                
                FieldEdited(this, new SoundReportStringArgs(field: this.Field, content: $"<{REC_FOLDER}>"));
            }
            else
            {
                RecFolderSwitch.ThumbColor = Color.White;

                // Only a user switch-off clears the entry and focuses it for typing.
                if(!_ToggledInternally)
                {
                    RowContent.Text = "";
                    _FromToggle = true;
                    RowContent.Focus();
                }
            }

            _ToggledInternally = false;
        }
    }
}

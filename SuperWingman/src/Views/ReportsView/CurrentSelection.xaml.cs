using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using System;
#if __ANDROID__
using static Android.Widget.DatePicker;
#endif

using SuperWingman.Graphics;
using SuperWingman.Models.SoundReportsModel;

namespace SuperWingman.Views.ReportsView
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CurrentSelection : ViewCell, IReportRow
    {
        #region Fields
        #endregion Fields

        #region Properties

        public event EventHandler<SoundReportFieldArgs> FieldEdited = (a, b) => { };

        public bool UpdateFromDevice { get; set; }
        public int SelectedIndex
        {
            get { return SelectionPicker.SelectedIndex; }
            set { SelectionPicker.SelectedIndex = value; }
        }
        public SoundReportFields Field { get; }
        #endregion Properties

        #region Constructor

        public CurrentSelection(string label, SoundReportFields field)
        {
            InitializeComponent();

            RowLabel.Text = label;

            if (Device.Idiom == TargetIdiom.Tablet && label.Contains("File Type"))
            {
                RowLabel.FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label));
                SelectionPicker.FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label));
            }

            this.Field = field;
            SelectionPicker.SelectedIndex = 0;
            SelectionPicker.Items[0] = "<None>";
            SelectionPicker.Items[1] = (field == SoundReportFields.Date) ? "<System Date>" : "<Current Selection>";
        }
        #endregion Constructor

        #region Event Handlers
        void OnSelectedIndexChanged(object sender, System.EventArgs args)
        {
            if (!UpdateFromDevice)
                FieldEdited.Invoke(this, new SoundReportIntArgs(Field, SelectedIndex));
            UpdateFromDevice = false;
        }
        #endregion Event Handlers

        #region Methods

        public void Enable(Boolean enable)
        {
            SelectionPicker.IsEnabled = enable;
        }

        public void SetDefault()
        {
            SelectionPicker.SelectedIndex = 0;
        }

        double IReportRow.Height
        {
            get => Height;
            set => Height = value;
        }

        #endregion Methods
    }
}

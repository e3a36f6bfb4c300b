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
    public partial class DateCell : ViewCell, IReportRow
    {
        #region Fields
        #endregion Fields

        #region Properties
        public event EventHandler<SoundReportFieldArgs> FieldEdited = (a, b) => { };

        public SoundReportFields Field
        {
            get;
        }

        public DateTime DateValue
        {
            get => SelectionPicker.Date;
            set => SelectionPicker.Date = value.Date;
        }
        #endregion Properties

        #region Constructor
        public DateCell(string label, SoundReportFields field)
        {
            InitializeComponent();

            RowLabel.Text = label;

            this.Field = field;
        }
        #endregion Constructor

        #region Event Handlers
        void OnSelectedIndexChanged(object sender, System.EventArgs args)
        {
            FieldEdited.Invoke(this, new SoundReportFieldArgs(Field));
        }

        #endregion Event Handlers

        #region Methods
        public void Enable(Boolean enable)
        {
            SelectionPicker.IsEnabled = enable;
        }

        public void SetDefault()
        {
            SelectionPicker.Date = DateTime.Now.Date;
        }

        double IReportRow.Height
        {
            get => Height;
            set => Height = value;
        }
        #endregion Methods
    }
}

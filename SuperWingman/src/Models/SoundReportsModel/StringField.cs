/*
 * Report field that holds free text and can be cleared.
 */
namespace SuperWingman.Models.SoundReportsModel
{
    public class StringField : IReportField
    {
        /// <summary>
        /// Initial text until the SDR or user sets a value.
        /// </summary>
        public string FieldValue { get; set; } = "test";

        public StringField() { }
        public StringField(string fieldValue) => FieldValue = fieldValue;

        public ReportFieldType FieldType { get; }

        /// <summary>
        /// Used when the connection drops.
        /// </summary>
        public void Clear()
        {
            FieldValue = string.Empty;
        }
    }
}

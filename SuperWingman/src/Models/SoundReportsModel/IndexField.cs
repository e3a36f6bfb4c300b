/*
 * Report field that stores an integer index; the index starts at 0 unless passed in, and Clear
 * sets it back to 0.
 */
namespace SuperWingman.Models.SoundReportsModel
{
    public class IndexField : IReportField
    {
        public ReportFieldType FieldType { get; } = ReportFieldType.IndexField;

        public IndexField()
        {
            Index = 0;
        }

        public IndexField( int index )
        {
            Index = index;
        }

        public int Index { get; set; }

        public void Clear()
        {
            Index = 0;
        }
    }
}

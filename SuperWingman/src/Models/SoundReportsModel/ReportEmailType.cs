/*
 * Which report files are emailed: CSV, PDF, both, or none.
 */
namespace SuperWingman.Models.SoundReportsModel
{
    public enum ReportEmailType
    {
        CSV = 0,
        CSVandPDF,
        PDF,
        NoEmail
    }
}

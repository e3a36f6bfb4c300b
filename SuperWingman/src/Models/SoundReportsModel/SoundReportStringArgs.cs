/*
 * Field update args that also carry the new text, used for edits of string fields.
 */
namespace SuperWingman.Models.SoundReportsModel
{
    public class SoundReportStringArgs : SoundReportFieldArgs
    {
        public SoundReportStringArgs(SoundReportFields field, string content) : base(field)
            => Content = content;

        public string Content { get; }
    }
}

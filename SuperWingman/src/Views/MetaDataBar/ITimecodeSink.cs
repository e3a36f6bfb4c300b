namespace SuperWingman.Views.MetaDataBar
{
    /// <summary>
    /// Both values are preformatted strings; the sink only displays what it is given.
    /// </summary>
    public interface ITimecodeSink
    {
        /// <summary>
        /// Gets or sets the timecode time.
        /// </summary>
        /// <value>
        /// The timecode time.
        /// </value>
        string TimecodeTime { get; set; }

        /// <summary>
        /// Gets or sets the file time.
        /// </summary>
        /// <value>
        /// The file time.
        /// </value>
        string FileTime { get; set; }
    }
}

namespace SuperWingman.Models.UnitSettingsModel {
    /// <summary>
    /// Sample Rates supported by 8-Series Recorders
    /// </summary>
    public enum EightSeriesSampleRates {
        /// <summary>
        /// _47952 and _48048 are 48 kHz pulled down and up by 0.1%: 48000 × 0.999 = 47952 and 48000
        /// × 1.001 = 48048.
        /// </summary>
        _44k1,
        _47952,
        _48k,
        _48048,
        _96k,
        _192k
    };
    /// <summary>
    /// Bit Depths Supported by 8-Series Recorders
    /// </summary>
    public enum EightSeriesBitDepths {
        _16,
        _24
    };
    /// <summary>
    /// Power Quality information for 8-Series Recorders
    /// </summary>
    public enum EightSeriesPowerQuality {
        /// <summary>
        /// None means no power information was received; the other values rise from Dead to Good.
        /// </summary>
        None,
        Dead,
        Warn,
        Low,
        Good
    }
}

/*
 * Byte index for every channel, bus, output, aux, headphone and return signal, in a fixed order
 * that the channel settings getters use as their key.
 */
namespace SuperWingman.Models
{
    public enum EightSeriesSignals : byte
    {
        _1,
        _2,
        _3,
        _4,
        _5,
        _6,
        _7,
        _8,
        _9,
        _10,
        _11,
        _12,
        _13,
        _14,
        _15,
        _16,
        _17,
        _18,
        _19,
        _20,
        _21,
        _22,
        _23,
        _24,
        _25,
        _26,
        _27,
        _28,
        _29,
        _30,
        _31,
        _32,
        /// <summary>
        /// BusL is 32, right after the inputs _1 to _32, which take 0 to 31.
        /// </summary>
        BusL,
        BusR,
        Bus1,
        Bus2,
        Bus3,
        Bus4,
        Bus5,
        Bus6,
        Bus7,
        Bus8,
        Bus9,
        Bus10,
        OutL,
        OutR,
        X1,
        X2,
        X3,
        X4,
        X5,
        X6,
        X7,
        X8,
        X9,
        X10,
        HpL,
        HpR,
        /// <summary>
        /// Ret1 to Ret8 take 58 to 65.
        /// </summary>
        Ret1,
        Ret2,
        Ret3,
        Ret4,
        Ret5,
        Ret6,
        Ret7,
        Ret8,
        /// <summary>
        /// NumChannels equals 66, the count of entries before it.
        /// </summary>
        NumChannels
    }
}

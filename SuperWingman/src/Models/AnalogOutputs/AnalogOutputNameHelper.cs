/*
 * Translates a device's MIDI bank channel signal into the analog output it controls and the labels
 * of that output's odd/even pair. The 833 model maps signals _5 to _10, while every other model
 * maps _1 to _12; in both tables each two consecutive signals become the two sides of one pair
 * (L/R, X1/X2 and so on) and receive the same labels. Signals outside these ranges are cast
 * straight to AnalogOutput, with both labels left empty.
 */
using SuperWingman.Models.Connection;
using static SuperWingman.MidiCommunication.TelneMex;

namespace SuperWingman.Models.AnalogOutputs
{
    public static class AnalogOutputNameHelper
    {
        /// <summary>
        /// E.g. signal _7 yields X1 with labels "X1" and "X2" on an 833, but X5 with "X5" and "X6"
        /// on any other model.
        /// </summary>
        public static AnalogOutput GetOutputMappingForMidiBankChannel(EightSeriesSignals channel_asMidiBank,
                                                                        ModelID model,
                                                                        out string odd,
                                                                        out string even)
        {
            // Both labels start empty so the fallback paths still assign the out parameters before
            // returning.
            odd = "";
            even = "";
            // Any model other than _833, including unrecognised ones, uses the twelve-signal table
            // below.
            if (model == ModelID._833)
            {
                switch (channel_asMidiBank)
                {
                    // Signal _5 is the 833's first output, L; _6 is its partner R, and both report
                    // the labels "L" and "R".
                    case EightSeriesSignals._5:
                        odd = "L";
                        even = "R";
                        return AnalogOutput.L;
                    case EightSeriesSignals._6:
                        odd = "L";
                        even = "R";
                        return AnalogOutput.R;
                    case EightSeriesSignals._7:
                        odd = "X1";
                        even = "X2";
                        return AnalogOutput.X1;
                    case EightSeriesSignals._8:
                        odd = "X1";
                        even = "X2";
                        return AnalogOutput.X2;
                    case EightSeriesSignals._9:
                        odd = "X3";
                        even = "X4";
                        return AnalogOutput.X3;
                    case EightSeriesSignals._10:
                        odd = "X3";
                        even = "X4";
                        return AnalogOutput.X4;
                    // Unmatched signals, such as _1 to _4 on this model, fall back to a numeric
                    // cast of the signal value, with empty labels.
                    default:
                        return (AnalogOutput)channel_asMidiBank;
                }
            }
            else
            {
                switch (channel_asMidiBank)
                {
                    case EightSeriesSignals._1:
                        odd = "L";
                        even = "R";
                        return AnalogOutput.L;
                    case EightSeriesSignals._2:
                        odd = "L";
                        even = "R";
                        return AnalogOutput.R;
                    case EightSeriesSignals._3:
                        odd = "X1";
                        even = "X2";
                        return AnalogOutput.X1;
                    case EightSeriesSignals._4:
                        odd = "X1";
                        even = "X2";
                        return AnalogOutput.X2;
                    case EightSeriesSignals._5:
                        odd = "X3";
                        even = "X4";
                        return AnalogOutput.X3;
                    case EightSeriesSignals._6:
                        odd = "X3";
                        even = "X4";
                        return AnalogOutput.X4;
                    case EightSeriesSignals._7:
                        odd = "X5";
                        even = "X6";
                        return AnalogOutput.X5;
                    case EightSeriesSignals._8:
                        odd = "X5";
                        even = "X6";
                        return AnalogOutput.X6;
                    case EightSeriesSignals._9:
                        odd = "X7";
                        even = "X8";
                        return AnalogOutput.X7;
                    case EightSeriesSignals._10:
                        odd = "X7";
                        even = "X8";
                        return AnalogOutput.X8;
                    case EightSeriesSignals._11:
                        odd = "X9";
                        even = "X10";
                        return AnalogOutput.X9;
                    case EightSeriesSignals._12:
                        odd = "X9";
                        even = "X10";
                        return AnalogOutput.X10;
                    default:
                        // Signals past _12 or otherwise unmatched are cast numerically to
                        // AnalogOutput; odd and even stay empty.
                        return (AnalogOutput)channel_asMidiBank;
                }
            }
        }
    }
}

/*
 * Converts between the text labels of buses and outputs, EightSeriesSignals channel identifiers
 * and Bus values, and builds short display labels for buses and for Com and Ret returns. Each
 * method is a standalone lookup with no shared state, so they can be called in any order. An input
 * that no case covers falls back to a fixed value instead of throwing: EightSeriesSignals._1,
 * Bus.HpL or an empty string. Because of this, a caller cannot tell a real match from a fallback
 * by the result alone.
 */
using System;
using SuperWingman.MidiCommunication;
using SuperWingman.Models.Connection;
using static SuperWingman.MidiCommunication.TelneMex;

namespace SuperWingman.Models.Buses
{
    public static class BusNameHelper
    {
        /// <summary>
        /// Matching is exact and case-sensitive, so "bus 1" or "Bus 1 " miss every case. A null or
        /// unknown label also reaches default and returns EightSeriesSignals._1, the initial value
        /// of ret.
        /// </summary>
        public static EightSeriesSignals MapNameToBus(string name)
        {
            EightSeriesSignals ret = EightSeriesSignals._1;
            switch (name)
            {
                case "Bus 1":
                    ret = EightSeriesSignals.Bus1;
                    break;
                case "Bus 2":
                    ret = EightSeriesSignals.Bus2;
                    break;
                case "Bus 3":
                    ret = EightSeriesSignals.Bus3;
                    break;
                case "Bus 4":
                    ret = EightSeriesSignals.Bus4;
                    break;
                case "Bus 5":
                    ret = EightSeriesSignals.Bus5;
                    break;
                case "Bus 6":
                    ret = EightSeriesSignals.Bus6;
                    break;
                case "Bus 7":
                    ret = EightSeriesSignals.Bus7;
                    break;
                case "Bus 8":
                    ret = EightSeriesSignals.Bus8;
                    break;
                case "Bus 9":
                    ret = EightSeriesSignals.Bus9;
                    break;
                case "Bus 10":
                    ret = EightSeriesSignals.Bus10;
                    break;
                case "L Out":
                    ret = EightSeriesSignals.OutL;
                    break;
                case "R Out":
                    ret = EightSeriesSignals.OutR;
                    break;
                case "X1":
                    ret = EightSeriesSignals.X1;
                    break;
                case "X2":
                    ret = EightSeriesSignals.X2;
                    break;
                case "X3":
                    ret = EightSeriesSignals.X3;
                    break;
                case "X4":
                    ret = EightSeriesSignals.X4;
                    break;
                case "X5":
                    ret = EightSeriesSignals.X5;
                    break;
                case "X6":
                    ret = EightSeriesSignals.X6;
                    break;
                case "X7":
                    ret = EightSeriesSignals.X7;
                    break;
                case "X8":
                    ret = EightSeriesSignals.X8;
                    break;
                case "X9":
                    ret = EightSeriesSignals.X9;
                    break;
                case "X10":
                    ret = EightSeriesSignals.X10;
                    break;
                case "Bus L":
                    ret = EightSeriesSignals.BusL;
                    break;
                case "Bus R":
                    ret = EightSeriesSignals.BusR;
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Only BusL, BusR and Bus1 to Bus10 have a mapping. Every other signal, for example X3,
        /// OutL or _1, keeps the initial Bus.HpL, and no input yields Bus.HpR.
        /// </summary>
        public static Bus GetBusMappingForChannel(EightSeriesSignals channel)
        {
            var ret = Bus.HpL;
            switch (channel)
            {
                case EightSeriesSignals.BusL:
                    ret = Bus.L;
                    break;
                case EightSeriesSignals.BusR:
                    ret = Bus.R;
                    break;
                case EightSeriesSignals.Bus1:
                    ret = Bus._1;
                    break;
                case EightSeriesSignals.Bus2:
                    ret = Bus._2;
                    break;
                case EightSeriesSignals.Bus3:
                    ret = Bus._3;
                    break;
                case EightSeriesSignals.Bus4:
                    ret = Bus._4;
                    break;
                case EightSeriesSignals.Bus5:
                    ret = Bus._5;
                    break;
                case EightSeriesSignals.Bus6:
                    ret = Bus._6;
                    break;
                case EightSeriesSignals.Bus7:
                    ret = Bus._7;
                    break;
                case EightSeriesSignals.Bus8:
                    ret = Bus._8;
                    break;
                case EightSeriesSignals.Bus9:
                    ret = Bus._9;
                    break;
                case EightSeriesSignals.Bus10:
                    ret = Bus._10;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Uses the enum member name with all underscores removed, so EightSeriesSignals._1 becomes
        /// "1" while Bus10 stays "Bus10".
        /// </summary>
        public static string GetIsoName(EightSeriesSignals channel)
        {
            return channel.ToString().Replace("_", string.Empty);
        }

        /// <summary>
        /// L, R and the two headphone buses get fixed labels. Any other bus uses its enum name
        /// without underscores, for example Bus._10 gives "10".
        /// </summary>
        public static string GetBusName(Bus bus)
        {
            if (bus == Bus.L)
            {
                return "L";
            }
            if(bus == Bus.R)
            {
                return "R";
            }
            if (bus == Bus.HpL)
            {
                return "HP-L";
            }
            if (bus == Bus.HpR)
            {
                return "HP-R";
            }
            
            return bus.ToString().Replace("_", string.Empty);
        }

        /// <summary>
        /// The label depends on both the return and the model. Com1, Com2, Ret1 and Ret2 vary by
        /// model, while Ret3 to Ret6 give B1, B2, C1 and C2 for every model. A model not named in
        /// an inner switch breaks out of it and ends at the empty string below.
        /// </summary>
        public static string GetComReturnName(ComReturn comReturn, ModelID model)
        {
            switch (comReturn)
            {
                case ComReturn.Com1:
                case ComReturn.Com2:
                    switch (model)
                    {
                        case ModelID.Scorpio:
                            // For example, Com1 on the Scorpio becomes "Rtn 1".
                            return comReturn.ToString().Replace("Com", "Rtn ");
                        // Com1 and Com2 share one unnumbered label on these two models.
                        case ModelID._888:
                        case ModelID._833:
                            return "Rtn";
                        default:
                            break;
                    }
                    break;
                // Ret1 gives "A1" on Scorpio and 888 but a bare "1" on 833. Ret2 below follows the
                // same pattern with 2.
                case ComReturn.Ret1:
                    switch (model)
                    {
                        case ModelID.Scorpio:
                        case ModelID._888:
                            return "A1";
                        case ModelID._833:
                            return "1";
                        default:
                            break;
                    }
                    break;
                case ComReturn.Ret2:
                    switch (model)
                    {
                        case ModelID.Scorpio:
                        case ModelID._888:
                            return "A2";
                        case ModelID._833:
                            return "2";
                        default:
                            break;
                    }
                    break;
                case ComReturn.Ret3:
                    return "B1";
                case ComReturn.Ret4:
                    return "B2";
                case ComReturn.Ret5:
                    return "C1";
                case ComReturn.Ret6:
                    return "C2";
                default:
                    break;
            }

            // Reached for an unlisted ComReturn value, or for a model that has no label for Com1,
            // Com2, Ret1 or Ret2.
            return string.Empty;
        }
    }
}

using System;
using System.Linq;
using Xamarin.Forms;

namespace SuperWingman.Utilities
{
    /// <summary>
    /// Per-field allow-lists; any character absent from a field's list makes that field's text
    /// invalid.
    /// </summary>
    public static class TextFilters
    {
        //defined in order on keyboards, A-Z, a-z, 0-9, etc
        const string AlphaCaps = "ABCDEFGHIJKLKMNOPQRSTUVWXYZ";
        const string AlphaLower = "abcdefghijklmnopqrstuvwxyz";
        const string AlphaChars = "ABCDEFGHIJKLKMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        const string NumericChars = "0123456789";

        /// <summary>
        /// In verbatim strings a doubled quote means one quote; the backslash is literal.
        /// </summary>
        const string SpecialNotesCharacters = @"@_=-+%&$()[]{}#~^.,;' !:'""/\?*";
        const string SpecialSceneCharacters = @"-+&$()[]{}#~^,' ";
        const string SpecialChannelCharacters = @"_=-+%&$()[]{}#~^,;'@ ";
        const string SpecialProjectCharacters = @"-+&$()[]{}#~^,' ";
        const string SpecialReportCharacters = @"_=-+%&$()[]{}#~^.;'@ ";


        const string SceneAllowedChars = AlphaChars + NumericChars + SpecialSceneCharacters;
        const string NotesAllowedChars = AlphaChars + NumericChars + SpecialNotesCharacters;
        const string ChannelsAllowedChars = AlphaChars + NumericChars + SpecialChannelCharacters;
        const string ProjectAllowedChars = AlphaChars + NumericChars + SpecialProjectCharacters;
        const string ReportAllowChars = AlphaChars + NumericChars + SpecialReportCharacters;

        /// <summary>
        /// Resolved once when the class is first used, so IAlertService must be registered before
        /// any filter runs.
        /// </summary>
        static IAlertService _alerts = DependencyService.Get<IAlertService>();

        /// <summary>
        /// Find if the report has any invalid characters
        /// </summary>
        /// <param name="newText"></param>
        /// <returns></returns>
        public static bool ContainsInvalidReportChar(string newText)
        {
            foreach (var c in newText)
            {
                if (!ReportAllowChars.Contains(c.ToString()))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Find if the scene name has any invalid characters
        /// </summary>
        /// <param name="newText"></param>
        /// <returns></returns>
        public static bool ContainsInvalidSceneChar(string newText)
        {
            foreach (var c in newText)
            {
                if (!SceneAllowedChars.Contains(c.ToString()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Filter out unwanted characters from TakeField
        /// </summary>
        /// <param name="newText">Text in the entry box</param>
        /// <returns></returns>
        public static bool ContainsInvalidTakeChar(string newText)
        {
            // Empty text passes so the field can be cleared. Text that is not a whole number,
            // including signs, spaces or too many digits to parse, is rejected without an alert.
            if (long.TryParse(newText, out long test))
            {
                // Zero is allowed while typing so a number can be built up; values above 32000
                // show an alert and are rejected.
                bool overSize = test < 0 || test > 32000;
                if(overSize)
                    _alerts.ShowAlert("Invalid Take Number", "Maximum take number is 32000.");
                return overSize; //or overflow
            }
            else if(newText == string.Empty)
            {
                return false;
            }
            else
            {
                return true; //or invalid char
            }
        }

        /// <summary>
        /// Filter out unwanted characters from TakeField
        /// </summary>
        /// <param name="newText">Text in the entry box</param>
        /// <returns></returns>
        public static bool ContainsInvalidTakeCharFinal(string newText)
        {
            if (long.TryParse(newText, out long test))
            {
                // Unlike the typing check, zero fails here, giving a valid final range of 1 to
                // 32000.
                bool overSize = test <= 0 || test > 32000;
                // The same alert text is shown for zero as for values over 32000.
                if (overSize)
                    _alerts.ShowAlert("Invalid Take Number", "Maximum take number is 32000.");
                return overSize; //or overflow
            }
            else if(newText == string.Empty)
            {
                return false;
            }
            else
            {
                return true; //or invalid char
            }
        }


        /// <summary>
        /// Find if the notes text has any invalid characters
        /// </summary>
        /// <param name="newText"></param>
        /// <returns></returns>
        public static bool ContainsInvalidNotesChar(string newText)
        {
            foreach (var c in newText)
            {
                if (!NotesAllowedChars.Contains(c.ToString()))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool ContainsInvalidChannelNameChar(string newtext)
        {
            foreach (var c in newtext)
            {
                if (!ChannelsAllowedChars.Contains(c.ToString()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Find if the project name has any invalid characters
        /// </summary>
        /// <param name="newtext"></param>
        /// <returns></returns>
        public static bool ContainsInvalidProjectChar(string newtext)
        {
            foreach (var c in newtext)
            {
                if (!ProjectAllowedChars.Contains(c.ToString()))
                {
                    return true;
                }
            }

            return false;
        }
    }
}

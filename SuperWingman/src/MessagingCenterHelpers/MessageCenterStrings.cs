/*
 * String constants for a connection dialog message and its show and hide values, so senders and
 * receivers share identical keys.
 */
using SuperWingman.ViewModels;

namespace SuperWingman.MessagingCenterHelpers
{
    public static class MessageCenterStrings
    {
        public const string MessageCenter_Connection = "ConnectionDialog";

        public const string MessageCenter_Show = "show";
        public const string MessageCenter_Hide = "hide";
    }
}

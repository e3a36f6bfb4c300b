/*
 * Pairs an InputSource value with a display name and an enabled flag. All three are set in the
 * constructor and stay publicly settable.
 */
namespace SuperWingman.Models.ChannelSettingsModel
{
    public class InputSourceMetadata
    {
        public InputSourceMetadata(InputSource value, string name, bool enabled)
        {
            Source = value;
            Name = name;
            IsEnabled = enabled;
        }

        public bool IsEnabled { get; set; }

        public string Name { get; set; }

        public InputSource Source { get; set; }
    }
}

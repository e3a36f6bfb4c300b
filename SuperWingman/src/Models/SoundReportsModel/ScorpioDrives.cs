/*
 * Drive choices named for the Scorpio model: SSD, SD1 and SD2.
 */
namespace SuperWingman.Models.SoundReportsModel
{
    public enum ScorpioDrives
    {
        SSD,
        SD1,
        SD2
    }
}

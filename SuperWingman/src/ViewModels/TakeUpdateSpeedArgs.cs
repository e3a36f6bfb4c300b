/*
 * Read-only carrier for a take update interval in milliseconds.
 */
namespace SuperWingman.ViewModels
{
    public class TakeUpdateSpeedArgs
    {
        public TakeUpdateSpeedArgs(int mS)
        {
            MilliSeconds = mS;
        }
        public int MilliSeconds { get; }
    }
}

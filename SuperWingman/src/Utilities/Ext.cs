/*
 * Extension that turns false into 0 and true into 1.
 */
namespace SuperWingman.Utilities
{
    public static class Ext
    {
		public static int Int(this bool b)
		{
			return b == false ? 0 : 1;
		}
	}
}

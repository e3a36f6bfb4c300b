namespace SuperWingman.Views
{
	public static class TabsExtensions
	{
		/// <summary>
		/// Only the meter tabs listed report true; any other tab, including one added to Tabs later,
		/// shows no meters until listed here.
		/// </summary>
		public static bool IsShowingMeters(this Tabs tab)
		{
			switch(tab)
			{
				case Tabs._1_8:
				case Tabs._5_12:
				case Tabs._9_16:
				case Tabs._13_20:
				case Tabs._17_24:
				case Tabs._25_32:
				case Tabs._1_12:
				case Tabs._1_16:
				case Tabs._17_32:
				case Tabs._5_20:
				case Tabs._1_32:
				case Tabs.Returns:
				case Tabs.Outputs:
				case Tabs.Buses:
					return true;
				default:
					return false;
			}
		}
	}
}

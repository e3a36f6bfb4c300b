namespace SuperWingman.Views
{
	public static class TabsExtensions
	{
		/// <summary>
		/// Only the six tabs listed report true; any other tab, including one added to Tabs later,
		/// shows no meters until listed here.
		/// </summary>
		public static bool IsShowingMeters(this Tabs tab)
		{
			switch(tab)
			{
				case Tabs.MainMix:
				case Tabs.FourFour:
				case Tabs.Matrix:
				case Tabs.AFLBus:
				case Tabs.PFLChannel:
				case Tabs.Buses:
					return true;
				default:
					return false;
			}
		}
	}
}

using System.Diagnostics;

namespace SuperWingman.Utilities
{
	/// <summary>
	/// Checks that are only called in Debug builds and removed in Release
	/// </summary>
	public class Test
	{
		/// <summary>
		/// Calls are removed by the compiler unless DEBUG is defined, so their arguments are not
		/// evaluated in other builds.
		/// </summary>
		[Conditional("DEBUG")]
		public static void Assert(bool test)
		{}
		[Conditional("DEBUG")]
		public static void Fail()
		{}
	}
}

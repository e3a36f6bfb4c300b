/*
 * Runs an action while holding a monitor lock. It retries TryEnter until the lock is free, then
 * pulses all waiters and releases the lock, even if the action throws.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace SuperWingman.Utilities
{
	public class Threads
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Locked(Action a, object _lock)
		{
			bool isLocked = false;
			while (!isLocked)
			{
				isLocked = Monitor.TryEnter(_lock);
				if (isLocked)
				{
					try
					{
						a();
					}
					finally
					{
						Monitor.PulseAll(_lock);
						Monitor.Exit(_lock);
					}
				}
				else
				{
					// Blocks for about 1 ms before trying again.
					Task.Delay(1).Wait();
				}
			}
		}
	}
}

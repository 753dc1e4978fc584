/*
 * Stops the device going idle by resetting the native system idle timer from a Timer callback,
 * first at once and then every 20000 ms, until Dispose disposes the timer.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using mChat.Controls;
using mChat.Core;


namespace Jaltevo.Plugins.KeepAlive
{
	/// <summary>
	/// keep alive for PPC
	/// </summary>
	public class KeepAlive : IDisposable
	{
		private TimerCallback ResetSystemIdle;
		private Timer ResetTimer;

		#region resetter
		[DllImport("coredll.dll")]
		private static extern void SystemIdleTimerReset();

		/// <summary>
		/// StateInfo is unused; the constructor passes null.
		/// </summary>
		public static void ResetSystemTimerIdle(object StateInfo)
		{
		    SystemIdleTimerReset();
		}

        public KeepAlive()
		{
			ResetSystemIdle = new TimerCallback(ResetSystemTimerIdle);
			ResetTimer = new Timer(ResetSystemIdle, null, 0, 20000);
		}

		public void Dispose()
		{
			ResetTimer.Dispose();
		}

		~KeepAlive()
		{
			Dispose();
		}
		#endregion

	}
}

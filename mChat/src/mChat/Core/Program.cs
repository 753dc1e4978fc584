/*
 * The program's entry point: InitCore shows the splash, loads the interface library and runs its
 * main window.
 */
using System;

namespace mChat.Core
{
	public class Program
	{
		[STAThread]
		public static void Main()
		{
			Global.InitCore();
		}
	}
}

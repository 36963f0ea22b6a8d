// Stand-in for NinjaTrader 8 (the host platform, which can't be had here): its output window,
// here the console.
using System;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Code
{
	public static class Output
	{
		public static void Process(string message, PrintTo printTo)
		{
			// Ignores printTo; NinjaTrader prints to the chosen Output tab.
			Console.WriteLine(message);
		}
	}
}

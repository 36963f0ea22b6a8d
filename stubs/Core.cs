// Stand-in for NinjaTrader 8 (the host platform, which can't be had here): its user data folder
// and dispatcher.
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace NinjaTrader.Core
{
	public static class Globals
	{
		public static string UserDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8");

		/// <summary>
		/// Always the application's dispatcher here; NinjaTrader hands out one of several UI
		/// dispatchers.
		/// </summary>
		public static Dispatcher RandomDispatcher => Application.Current.Dispatcher;
	}
}

// Does the platform's part for StatusBoxAddOn, as NinjaTrader 8 would: starts the application and
// the stand-in's Control Center, moves the add-on through its states and hands it the Control Center.
using System;
using System.Windows;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;

namespace StatusBoxAddOnExample
{
	public static class Program
	{
		/// <summary>
		/// WPF needs a single-threaded apartment; without it, creating the windows throws.
		/// </summary>
		[STAThread]
		public static void Main()
		{
			Application application = new Application();
			ControlCenter controlCenter = new ControlCenter();
			NinjaTrader.Gui.NinjaScript.StatusBoxAddOn addOn = new NinjaTrader.Gui.NinjaScript.StatusBoxAddOn();
			addOn.SetState(State.SetDefaults);
			addOn.SetState(State.Configure);
			addOn.WindowCreated(controlCenter);
			// When the Control Center closes, the add-on lets go of it before it reaches
			// Terminated.
			controlCenter.Closed += (sender, e) =>
			{
				addOn.WindowDestroyed(controlCenter);
				addOn.SetState(State.Terminated);
			};
			application.Run(controlCenter);
		}
	}
}

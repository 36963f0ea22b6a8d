// Stand-in for NinjaTrader 8 (the host platform, which can't be had here): the base of an add-on,
// with the platform's side that moves it through its states and hands it windows. Its licence
// server always refuses, so an add-on that declares a vendor licence goes no further than
// State.SetDefaults and is handed no window.
using System.Windows;
using NinjaTrader.Code;

namespace NinjaTrader.NinjaScript
{
	public enum PrintTo { OutputTab1 }

	public enum State { SetDefaults, Configure, Terminated }

	public abstract class AddOnBase
	{
		private string licenseVendor;
		private string licenseProduct;

		public string Name { get; set; }
		public string Description { get; set; }
		public State State { get; private set; }

		protected virtual void OnStateChange() { }
		protected virtual void OnWindowCreated(Window window) { }
		protected virtual void OnWindowDestroyed(Window window) { }

		protected void VendorLicense(string vendor, string product, string url, string email, object options)
		{
			licenseVendor = vendor;
			licenseProduct = product;
		}

		// Stands in for the licence server, which refuses every licence.
		public bool VerifyVendorLicense()
		{
			Output.Process("Vendor licence refused: " + licenseProduct + " of " + licenseVendor, PrintTo.OutputTab1);
			return false;
		}

		#region The platform's side
		public void SetState(State state)
		{
			if (state != State.SetDefaults && !IsLicensed())
				return;
			State = state;
			OnStateChange();
		}

		public void WindowCreated(Window window)
		{
			if (IsLicensed())
				OnWindowCreated(window);
		}

		public void WindowDestroyed(Window window)
		{
			if (IsLicensed())
				OnWindowDestroyed(window);
		}

		private bool IsLicensed() => licenseProduct == null || VerifyVendorLicense();
		#endregion
	}
}

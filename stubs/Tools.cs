// Stand-in for NinjaTrader 8 (the host platform, which can't be had here): its window, menu item,
// tab control and numeric text box, built on WPF's own.
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;

namespace NinjaTrader.Gui.Tools
{
	public class NTWindow : Window
	{
		public string Caption
		{
			get => Title;
			set => Title = value;
		}

		public bool IsMaximizeEnabled
		{
			get => ResizeMode != ResizeMode.CanMinimize;
			set => ResizeMode = value ? ResizeMode.CanResize : ResizeMode.CanMinimize;
		}

		public NTTabControl MainTabControl { get; set; }
	}

	public class NTTabControl : TabControl
	{
		public void SaveToXElement(XElement element)
		{
			element.SetAttributeValue("SelectedIndex", SelectedIndex);
		}

		public void RestoreFromXElement(XElement element)
		{
			XAttribute selectedIndex = element.Attribute("SelectedIndex");
			if (selectedIndex != null)
				SelectedIndex = (int)selectedIndex;
		}
	}

	public class NTMenuItem : MenuItem { }

	// Takes digits, the sign and the culture's decimal separator only.
	public class NumericTextBox : TextBox
	{
		protected override void OnPreviewTextInput(TextCompositionEventArgs e)
		{
			string separator = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
			e.Handled = !e.Text.All(c => char.IsDigit(c) || c == '-' || separator.Contains(c));
			base.OnPreviewTextInput(e);
		}
	}
}

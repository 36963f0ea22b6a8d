// Stand-in for NinjaTrader 8 (the host platform, which can't be had here): its Control Center,
// reduced to the New menu, and the workspace a window is saved with.
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.Gui
{
	public interface IWorkspacePersistence
	{
		void Restore(XDocument document, XElement element);
		void Save(XDocument document, XElement element);
		WorkspaceOptions WorkspaceOptions { get; set; }
	}

	public class WorkspaceOptions
	{
		public WorkspaceOptions(string persistenceId, IWorkspacePersistence window)
		{
			PersistenceId = persistenceId;
			Window = window;
		}

		public string PersistenceId { get; }
		public IWorkspacePersistence Window { get; }
	}

	public class ControlCenter : NTWindow
	{
		public ControlCenter()
		{
			Caption = "Control Center";
			Width = 400;
			Height = 150;
			Menu menu = new Menu();
			menu.Items.Add(new NTMenuItem { Header = "New", Name = "ControlCenterMenuItemNew" });
			Content = menu;
		}

		public DependencyObject FindFirst(string name) => LogicalTreeHelper.FindLogicalNode(this, name);
	}
}

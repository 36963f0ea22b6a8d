/*
 * Adds a Control Center menu entry that opens a single status window, and keeps per-account profit
 * figures up to date while it runs. When configured, the add-on subscribes to item updates on
 * every account. Each update raises the stored unrealized or realized profit for the matching
 * entry in the shared lists on StatusBoxAddOnDesign, and then asks a design instance to write the
 * data. The static addOnOpened flag is shared between the menu handler and the window, so only one
 * window is open at a time.
 */
#region Using declarations
using System;  
using System.Collections.Generic;
using System.ComponentModel;  
using System.Xml.Serialization;  
using NinjaTrader.Cbi;  
using NinjaTrader.Code;  
using NinjaTrader.Gui;  
using NinjaTrader.Gui.Tools;  
using NinjaTrader.NinjaScript;  
using System.Windows;  
using System.Windows.Controls;  
using System.Xml.Linq;  
using NorviRa;
using static NorviRa.StatusBoxAddOnDesign;  
#endregion  

namespace NinjaTrader.Gui.NinjaScript
{  
	public class StatusBoxAddOn : AddOnBase  
	{  
        /// <summary>
        /// The menu item this add-on inserts, kept so that OnWindowDestroyed can detach and remove
        /// it.
        /// </summary>
        private NTMenuItem addOnFrameworkMenuItem;
        private NTMenuItem existingMenuItemInControlCenter;
        public Account accnt;  
        /// <summary>
        /// Static, so it is shared by every StatusBoxAddOn instance, including the temporary one
        /// the window creates for its license check. It is set when the menu opens the window and
        /// cleared when the window closes.
        /// </summary>
        public static bool addOnOpened = false;  
        public StatusBoxAddOnWindow statusBoxAddOnWindow;  
        /// <summary>
        /// Reset at the start of each account update. WriteDataAcctApData then reads it to decide
        /// whether to write.
        /// </summary>
        private bool isAnyValueUpdated = false;
        public StatusBoxAddOn()
        {
                VendorLicense("Elvalia", "StatusBoxAddOn", "www.vendor.example", "info@vendor.example", null);
        }
        protected override void OnStateChange()  
        {  
                if (State == State.SetDefaults)  
                {  
                        Description = @"StatusBoxAddOn";  
                        Name = "StatusBoxAddOn";  
                }  
                else if (State == State.Configure)  
                {  
                        // Account.All is locked while subscribing, so the collection is not
                        // enumerated while another thread changes it.
                        lock (Account.All)  
                        {  
                                foreach(Account acct in Account.All)  
                                {  
                                        if (acct != null)  
                                                acct.AccountItemUpdate += this.OnAccountItemUpdate;  
                                }  
                        }  
                }  
                else if (State == State.Terminated)  
                {  
                        // Unsubscribes only the accounts that are keys of AcctApDict at
                        // termination.
                        foreach (KeyValuePair<Account, double> kvp in NorviRa.StatusBoxAddOnDesign.AcctApDict)  
                        {  
                                if (kvp.Key != null)  
                                        kvp.Key.AccountItemUpdate -= this.OnAccountItemUpdate;  
                        }  
                }  
        }  
        private void LogMessage(string pMessage)  
        {  
                Output.Process( pMessage, PrintTo.OutputTab1);  
        }  
        #region Core StatusBox Logic  
        private void OnAccountItemUpdate(object sender, AccountItemEventArgs e)  
        {  
                try  
                {  
                        isAnyValueUpdated = false;  
                        NorviRa.StatusBoxAddOnDesign statusBox = null;
                        // The design object is a WPF element, so it is built on the UI dispatcher
                        // thread. It is only used to call WriteDataAcctApData later.
                        Application.Current.Dispatcher.Invoke(new Action(() =>  
                        {
                                statusBox = new NorviRa.StatusBoxAddOnDesign();  
                        }));

                        // Every entry, including Backtest, is copied into a new dictionary. That
                        // dictionary then replaces AcctApDict, so the shared reference is swapped
                        // rather than the old one being changed during enumeration.
                        Dictionary<Account, double> dict = new Dictionary<Account, double>();  
                        foreach (KeyValuePair<Account, double> kvp in StatusBoxAddOnDesign.AcctApDict)  
                        {  
                                dict.Add(kvp.Key, kvp.Value);  
                                if (kvp.Key.Name == "Backtest")
                                        continue;  
                                if (kvp.Key.Name == e.Account.Name)  
                                {  
                                        NorviRa.AccountAPDD acctAPDDobj =  
                                                StatusBoxAddOnDesign.AcctAPDD.Find(a => a.AccountObj.Name.Equals(kvp.Key.Name));  
                                        if (acctAPDDobj != null)  
                                        {  
                                                // Values only ever increase, keeping the highest
                                                // figure seen. For example, with uap at 10.00, an
                                                // event value of 12.346 stores 12.35 and sets the
                                                // flag. A later value of 8 leaves 10.00 and the flag
                                                // false.
                                                if (e.AccountItem == AccountItem.UnrealizedProfitLoss && e.Value > acctAPDDobj.AcctObj.uap )  
                                                {  
                                                        isAnyValueUpdated = true;  
                                                        acctAPDDobj.AcctObj.uap = Math.Round(e.Value, 2);  
                                                }  
                                                if (e.AccountItem == AccountItem.RealizedProfitLoss && e.Value > acctAPDDobj.AcctObj.rap)  
                                                {  
                                                        isAnyValueUpdated = true;  
                                                        acctAPDDobj.AcctObj.rap = Math.Round(e.Value, 2);  
                                                }  
                                        }  
                                }  
                        }  
                        StatusBoxAddOnDesign.AcctApDict = dict;
 
                        // WriteDataAcctApData added bool isanyvalueupdated so it does not write if not any of the value is updated    
                        Application.Current.Dispatcher.Invoke(new Action(() =>  
                        {
                                statusBox.WriteDataAcctApData(isAnyValueUpdated);  
                        }));
                }  
                catch (Exception ex)  
                {  
                        // Errors are printed to the first Output tab rather than rethrown, so one
                        // failed update does not stop later events.
                        Output.Process("OnAccountItemUpdate Exception : " + ex.Message + " | StackTrace: " + ex.StackTrace, PrintTo.OutputTab1);  
                }  
        }  
        #endregion  
        protected override void OnWindowCreated(Window window)  
        {  
                // Only the Control Center gets the menu entry; every other window is ignored.
                var cc = window as ControlCenter;  
                if (cc == null)  
                        return;  
                // Wait until the ControlCenter is fully loaded before finding the "New" menu item  
                existingMenuItemInControlCenter = cc.FindFirst("ControlCenterMenuItemNew") as NTMenuItem;  
                // If the "New" menu is not found, nothing is added, and the Click handler is never
                // attached.
                if (existingMenuItemInControlCenter == null)  
                        return;
		// Create a new NTMenuItem to be added in the "New" menu and fill its properties  
                addOnFrameworkMenuItem = new NTMenuItem  
                {  
                        Header = "StatusBoxAddOn", Style = Application.Current.TryFindResource("MainMenuItem") as Style  
                };  

                // Add the open StatusBoxAddOn window menu item to New control center menu    
                existingMenuItemInControlCenter.Items.Add(addOnFrameworkMenuItem);  
                addOnFrameworkMenuItem.Click += OnMenuItemClick;    
        }  
        protected override void OnWindowDestroyed(Window window)  
        {  
                    // Removes the item and its handler when the Control Center closes. Nulling the
                    // field lets a later OnWindowCreated add a fresh item.
                    if (addOnFrameworkMenuItem != null && window is ControlCenter)  
                        {  
                                if (existingMenuItemInControlCenter != null && existingMenuItemInControlCenter.Items.Contains(addOnFrameworkMenuItem))  
                                        existingMenuItemInControlCenter.Items.Remove(addOnFrameworkMenuItem);  
                                addOnFrameworkMenuItem.Click -= OnMenuItemClick;  
                                addOnFrameworkMenuItem = null;
                        }   
        }  
        private void OnMenuItemClick(object sender, RoutedEventArgs e) //Added since Menu items need to be preserved on Closing of Control Center  
        {  
                // The window is created on the platform's RandomDispatcher only when none is open.
                // The flag is set right away, so a second click before the window appears does not
                // open another.
                if (!addOnOpened)  
                {  
                        NinjaTrader.Core.Globals.RandomDispatcher.BeginInvoke(new Action(() =>  
                        {  
                            statusBoxAddOnWindow = new StatusBoxAddOnWindow();
                                statusBoxAddOnWindow.Show();  
                        }));  
                }  
                addOnOpened = true;  
        }  
	}  

/// <summary>
/// Hosts a StatusBoxAddOnDesign as its content and takes part in workspace save and restore.
/// </summary>
public class StatusBoxAddOnWindow : NTWindow, IWorkspacePersistence  
{  
    public StatusBoxAddOnWindow()  
    {  
        // A throwaway add-on instance is created only to run the vendor license check.
        StatusBoxAddOn savvyui = new StatusBoxAddOn();  
        bool isLicenseValid = savvyui.VerifyVendorLicense();  

        // An invalid license leaves the window without content. It closes itself once loaded,
        // because it cannot be closed during construction.
        if (!isLicenseValid)  
        {  
            // If the license is invalid, close the window gracefully  
            this.Loaded += (o, e) =>  
            {  
                Hide(); // Hide the window so it doesn't appear lingering  
                Close();  
            };  

            return; // Exit the constructor after closing the window  
        }  

        Caption = "StatusBoxAddOn";  
        SizeToContent = SizeToContent.Width;  
        IsMaximizeEnabled = false;  
        this.Content = new StatusBoxAddOnDesign();  

        Loaded += (o, s) =>  
        {  
            // A workspace restore may already have set WorkspaceOptions. Otherwise the window gets
            // a new unique id.
            if (WorkspaceOptions == null)  
                WorkspaceOptions = new WorkspaceOptions("StatusBoxAddOnr-" + Guid.NewGuid().ToString("N"), this);  
            Dispatcher.Invoke(new Action(() =>  
            {  
                // Publishes this window through a static field so the design code can reach it.
                StatusBoxAddOnDesign.statusBoxAddOnWindowCurrent = this;  
            }));  
        };  
        Closing += (o, s) => // Allow the window to be opened again  
        {  
            StatusBoxAddOn.addOnOpened = false;  
        };  
    }  

		/// <summary>
		/// Restoring and saving both hand the XML element to MainTabControl, and do nothing when it
		/// is null.
		/// </summary>
		public void Restore(XDocument document, XElement element)  
        {  
                if (MainTabControl != null)  
                        MainTabControl.RestoreFromXElement(element);  
        }

        public void Save(XDocument document, XElement element)  
        {  
                if (MainTabControl != null)  
                        MainTabControl.SaveToXElement(element);  
        }  

        public WorkspaceOptions WorkspaceOptions { get; set; }  
}
}

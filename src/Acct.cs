using System;
using System.Collections.Generic;
using NinjaTrader.NinjaScript;
using NinjaTrader.Code;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.ObjectModel;// Add for ObservableCollection

namespace NorviRa  
{  
    /// <summary>
    /// One row per trading account for the status box. Every setter raises PropertyChanged, even
    /// when the value is unchanged, so bound views refresh on each assignment.
    /// </summary>
    public class Acct : INotifyPropertyChanged  
    {  
        #region Variables  
        private Account act;  
        private double _uap;  
        private double _udd;  
        private double _rap;  
        private double _rdd;  
        private double ddAdj = 0d;
        private double apAdj = 0d;
        private bool isChecked = false;
        private bool isAPAdjusted = false;
        #endregion  

        #region INotifyPropertyChanged  
        public event PropertyChangedEventHandler PropertyChanged;  

        // This method is called by the Set accessor of each property.  
        // The CallerMemberName attribute that is applied to the optional propertyName  
        // parameter causes the property name of the caller to be substituted as an argument.  
        public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyname = null)  
        {  
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyname));  
        }  
        #endregion  

        #region Accessors  
        public Account account  
        {  
            get => act;  
            set  
            {  
                act = value;  
                // The names passed to OnPropertyChanged must match the property names exactly, or
                // bindings on them will not refresh.
                OnPropertyChanged("account");  
            }  
        }  
        public double uap  
        {  
            set  
            {  
                _uap = value;  
                OnPropertyChanged("uap");  
            }  
            get => _uap;  
        }  
        public double udd  
        {  
            get => _udd;  
            set  
            {  
                _udd = value;  
                OnPropertyChanged("udd");  
            }  
        }  
        public double rap  
        {  
            get => _rap;  
            set  
            {  
                _rap = value;  
                OnPropertyChanged("rap");  
            }  
        }  
        public double rdd  
        {  
            get => _rdd;  
            set  
            {  
                _rdd = value;  
                OnPropertyChanged("rdd");  
            }  
        }  
        public double ddAdjustment  
        {  
            get => ddAdj;  
            set  
            {  
                ddAdj = value;  
                OnPropertyChanged("ddAdjustment");  
            }  
        }  
        public double apAdjustment  
        {  
            get => apAdj;  
            set  
            {  
                apAdj = value;  
                OnPropertyChanged("apAdjustment");  
            }  
        }  

        // Property to track the checkbox selection  
        public bool IsChecked  
        {  
            get => isChecked;  
            set  
            {  
                isChecked = value;  
                OnPropertyChanged("IsChecked");  
            }  
        }  

        // Property to track the whether checkbo is checked or not
        public bool IsAPAdjusted  
        {  
            get => isAPAdjusted;  
            set  
            {  
                isAPAdjusted = value;  
                OnPropertyChanged("IsAPAdjusted");  
            }  
        }  
        #endregion
        #region Load Acct  
        /// <summary>
        /// Builds a fresh collection on each call. Rows are keyed by account name, so two Account
        /// keys that share a name yield one row, from whichever comes first in dictionary order.
        /// </summary>
        public static ObservableCollection<Acct> LoadCollectionData()  
        {  
            ObservableCollection<Acct> accounts = new ObservableCollection<Acct>();  
            List<String> activeAccounts = new List<String>();  
            foreach (KeyValuePair<Account, double> kvp in StatusBoxAddOnDesign.AcctApDict)  
            {  
                // The "Backtest" account never gets a row.
                if(kvp.Key.Name == "Backtest")
                    continue;  
                if (activeAccounts.Contains(kvp.Key.Name))  
                    continue;  
                activeAccounts.Add(kvp.Key.Name);  
                try  
                {
                    // If no AcctAPDD entry matches, Find returns null and reading AcctObj throws.
                    // The catch logs it and leaves that account out rather than stopping the whole
                    // load.
                    Acct thisAccountData =  
                        StatusBoxAddOnDesign.AcctAPDD.Find(a => a.AccountObj.Name.Equals(kvp.Key.Name)).AcctObj;  
                    // Only these four values are copied. ddAdjustment, apAdjustment, IsChecked and
                    // IsAPAdjusted start at their defaults on every reload.
                    accounts.Add(new Acct  
                    {  
                        account = kvp.Key,  
                        uap = thisAccountData.uap,
                        udd = thisAccountData.udd, 
                        rap = thisAccountData.rap, 
                        rdd = thisAccountData.rdd  
                    });  
                }  
                catch (Exception ex) 
                {  
                    Output.Process("Acct.LoadCollectionData Account: " + kvp.Key.Name + 
                    " Exception :" + ex.Message + " | StackTrace: " 
                    + ex.StackTrace, PrintTo.OutputTab1);  
                }  
            }  
            return accounts;  
        }  
        #endregion
    }  
}

/*
 * Backs a WPF page that keeps four numbers per trading account (uap, udd, rap, rdd), persists them
 * to a CSV file under the user data folder, and lets the user adjust them through a grid and a
 * combo box. On first construction, saved rows, or else the live accounts, seed two static
 * collections: AcctAPDD and AcctApDict. Both outlive any one page. Connection status events and
 * the Execute button call WriteDataAcctApData. It runs LoadCollectionData to apply pending grid
 * input, then recomputes the udd/rdd values with CalculateDD or CalculateDDOnAdjustment, and
 * rewrites the CSV when something changed. Three margin settings are stored in a second CSV and
 * feed those calculations.
 */
namespace NorviRa
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Shapes;
    using NinjaTrader.Cbi;
    using NinjaTrader.Gui;
    using NinjaTrader.Gui.NinjaScript;
    using NinjaTrader.Gui.Tools;
    using NinjaTrader.NinjaScript;
    using NinjaTrader.Code;
    using NinjaTrader.Core;

    /// <summary>
    /// Interaction logic for StatusBoxAddOn.xaml
    /// </summary>
    public partial class StatusBoxAddOnDesign : Page
    {
        #region Local 
        /// <summary>
        /// Static list shared by every page instance, pairing each account with its stored values;
        /// entries are only ever added, and lookups go by AccountObj.Name.
        /// </summary>
        public static List<AccountAPDD> AcctAPDD = new List<AccountAPDD>();
        /// <summary>
        /// Every key added here gets a matching AcctAPDD entry at the same time, which
        /// LoadCollectionData relies on when it calls Find for each key. LoadCollectionData swaps
        /// in a fresh dictionary on each pass.
        /// </summary>
        public static Dictionary<Account, double> AcctApDict = new Dictionary<Account, double>();

        /// <summary>
        /// Static, so the saved account CSV is read into the shared collections only by the first
        /// page built in the process.
        /// </summary>
        private static bool IsCalledInitially = false;
        /// <summary>
        /// Lets only the first Disconnected event after a Connected event add missing accounts;
        /// OnConnectionStatusUpdate clears it on disconnect and sets it again on connect.
        /// </summary>
        private static bool isFirstConnection = true;
        private string rcElvaliaTraderStatusBoxFolderPath = Globals.UserDataDir + System.IO.Path.DirectorySeparatorChar + "Status Box";
        private string rcElvaliaStatusBoxFileName = "StatusBoxAddOn";
        /// <summary>
        /// OnButtonClick closes this window after applying values, so it must be assigned before
        /// Execute is pressed.
        /// </summary>
        public static StatusBoxAddOnWindow statusBoxAddOnWindowCurrent;
        private string AccountNumericalValuesFileName = "AccountNumericalValues.csv";
        /// <summary>
        /// Holds the three settings used by CalculateDD and CalculateDDOnAdjustment; the
        /// constructor defaults (3000, 2500, 50000) stay in force until the settings file or the
        /// text boxes replace them.
        /// </summary>
        public class AccountNumericalValues
        {
            public double MaxMarginLimitV { get; set; }
            public double AccountMarginV { get; set; }
            public double StartingBalanceV { get; set; }

            public AccountNumericalValues()
            {
                MaxMarginLimitV = 3000;
                AccountMarginV = 2500;
                StartingBalanceV = 50000;
            }
        }
        #endregion
        public static AccountNumericalValues _AccountNumericalValues = new AccountNumericalValues();
        /// <summary>
        /// Order matters: the shared collections are seeded before the grid is filled, and the
        /// settings are loaded last. The event subscription is on a static event, so the handler
        /// keeps this page reachable for as long as it stays subscribed.
        /// </summary>
        public StatusBoxAddOnDesign()
        {
            InitializeComponent();
            try
            {
                if (!IsCalledInitially)
                    SetDictionaryValuesFromCSV();

                IsCalledInitially = true;
                // Grid rows are sorted by account name; the grid's Acct objects are the ones
                // LoadCollectionData later reads adjustments from and clears.
                ObservableCollection<Acct> items = new ObservableCollection<Acct>(Acct.LoadCollectionData().OrderBy(o => o.account.Name));
                dataGrid.ItemsSource = items;
                this.DataContext = new Acct();

                NinjaTrader.Cbi.Connection.ConnectionStatusUpdate += OnConnectionStatusUpdate;

                try
                {
                    // Passing false loads the settings file into the three text boxes; its own
                    // failure is logged so the rest of construction still counts as done.
                    SetAccountNumericalValues(false);
                }
                catch (Exception ex)
                {
                    LogException(ex, "SetAccountNumericalValues");
                }

            }
            catch (Exception ex)
            {
                Output.Process("initialize Exception : " + ex.Message, PrintTo.OutputTab1);
            }
        }

        /// <summary>
        /// Reads the rows WriteDataAcctApData writes (Account,UAP,UDD,RAP,RDD) and returns null
        /// when the folder or file is missing. Each row becomes an Acct whose Account is a new
        /// object carrying only the name, so later matching must go by Name rather than by
        /// reference.
        /// </summary>
        private List<Acct> ReadFromCSV()
        {
            string filePath = rcElvaliaTraderStatusBoxFolderPath + System.IO.Path.DirectorySeparatorChar + rcElvaliaStatusBoxFileName + ".csv";
            if (!Directory.Exists(rcElvaliaTraderStatusBoxFolderPath) || !File.Exists(filePath)) return null;

            List<Acct> returnList = new List<Acct>();
            using (StreamReader sr = new StreamReader(filePath))
            {
                while (!sr.EndOfStream)
                {
                    try
                    {
                        string str = sr.ReadLine();
                        // Reading stops at the first blank line, and any rows after it are
                        // ignored.
                        if (string.IsNullOrEmpty(str))
                        {
                            break;
                        }
                        string[] values = str.Split(',');

                        // Skips the header row written by WriteDataAcctApData.
                        if (values[0].Equals("Account")) continue;
                        // A row with too few fields or a non-numeric value throws here; the
                        // exception is logged and reading goes on with the next line.
                        returnList.Add(new Acct()
                        {
                            account = new Account() { Name = values[0] },
                            uap = Convert.ToDouble(values[1], CultureInfo.InvariantCulture),
                            udd = Convert.ToDouble(values[2], CultureInfo.InvariantCulture),
                            rap = Convert.ToDouble(values[3], CultureInfo.InvariantCulture),
                            rdd = Convert.ToDouble(values[4], CultureInfo.InvariantCulture)
                        });
                    }
                    catch (Exception e)
                    {
                        LogException(e, "ReadFromCSV");
                    }
                }
            }

            return returnList;
        }
        /// <summary>
        /// Fills AcctAPDD and AcctApDict once per process. When the file gives no rows, each live
        /// account from Account.All is used with default Acct values, and each dictionary value is
        /// then that Acct's uap.
        /// </summary>
        private void SetDictionaryValuesFromCSV()
        {
            try
            {
                List<Acct> values = ReadFromCSV();
                List<string> lstNames = new List<string>();
                if (values == null || values.Count.Equals(0))
                {
                    values = new List<Acct>();
                    // Account.All is locked while it is enumerated, as in the other loops over it
                    // in this class.
                    lock (NinjaTrader.Cbi.Account.All)
                    {
                        foreach (Account acc in NinjaTrader.Cbi.Account.All)
                        {
                            values.Add(new Acct() { account = acc });
                        }
                    }
                }

                foreach (Acct account in values)
                {
                    // These are breaks, not continues: the first empty or repeated name ends the
                    // loop, so no later entry is added.
                    if (string.IsNullOrEmpty(account.account.Name)) break;
                    if (lstNames.Contains(account.account.Name)) break;
                    lstNames.Add(account.account.Name);

                    if (account.account.Name == "Backtest") continue;

                    // ContainsKey compares Account references, so this only stops a second add of
                    // the same object; name duplicates were already cut off above.
                    if (!AcctApDict.ContainsKey(account.account))
                    {
                        AcctAPDD.Add(new AccountAPDD()
                        {
                            AccountObj = account.account,
                            AcctObj = account,
                        });
                        AcctApDict.Add(account.account, account.uap);
                    }
                }

            }
            catch (Exception e)
            {
                LogException(e, "SetDictionaryValuesFromCSV");
            }
        }
        /// <summary>
        /// On the first Disconnected event after a connect, adds every live account not yet tracked
        /// and forces a CSV write; on Connected it re-arms that step and queues a write that
        /// happens only if the file is missing or a udd/rdd value changed.
        /// </summary>
        public void OnConnectionStatusUpdate(object sender, NinjaTrader.Cbi.ConnectionStatusEventArgs e)
        {
            try
            {
                if (e.Status == ConnectionStatus.Disconnected)
                {
                    if (!isFirstConnection) return;

                    lock (NinjaTrader.Cbi.Account.All)
                        foreach (Account acct in NinjaTrader.Cbi.Account.All)
                        {
                            if (acct == null) continue;

                            if (acct.Name == "Backtest") continue;
                            // Matching is by name because stored entries may hold name-only
                            // Account objects read from the CSV.
                            if (!AcctAPDD.Exists(a => a.AccountObj.Name.Equals(acct.Name)))
                            {
                                // New accounts start with NetLiquidation, rounded to 2 decimals,
                                // as both uap and rap, and with the AccountMargin setting as both
                                // udd and rdd.
                                double acctValue = Math.Round(acct.Get(AccountItem.NetLiquidation, Currency.UsDollar), 2);
                                AcctAPDD.Add(new AccountAPDD()
                                {
                                    AccountObj = acct,
                                    AcctObj = new Acct()
                                    {
                                        uap = acctValue,
                                        udd = _AccountNumericalValues.AccountMarginV,
                                        rap = acctValue,
                                        rdd = _AccountNumericalValues.AccountMarginV
                                    },
                                });
                                AcctApDict.Add(acct, acctValue);
                            }
                        }

                    
                    // The write is queued to the page's dispatcher because WriteDataAcctApData
                    // reads dataGrid and CmbBxAP, which belong to the UI thread.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        WriteDataAcctApData(true);
                    }));

                    isFirstConnection = false;
                    return;
                }
                if (e.Status == ConnectionStatus.Connected)
                {
                    isFirstConnection = true;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        WriteDataAcctApData(false);
                    }));

                    return;
                }
            }
            catch (Exception objException)
            {
                Output.Process("Connection Exception : " + objException.Message, PrintTo.OutputTab1);
            }
        }
        /// <summary>
        /// Turns the Execute button dark goldenrod while any grid row has a non-zero apAdjustment
        /// or is checked, and gray otherwise; ddAdjustment values are not checked here.
        /// </summary>
        private void SetButtonColor()
        {
            bool isAnyAdjustment = false;
            foreach (Acct objItem in dataGrid.Items)
            {
                if (!(objItem.apAdjustment.Equals(0)) || objItem.IsChecked)
                {
                    isAnyAdjustment = true;
                    break;
                }
            }
            ExecuteButton.Background = new SolidColorBrush(Colors.Gray);
            if (isAnyAdjustment)
                ExecuteButton.Background = new SolidColorBrush(Colors.DarkGoldenrod);
        }
        /// <summary>
        /// Combo index 0 means no action is chosen, so only the message is shown. Otherwise the
        /// settings are saved first so the calculations use them. Then the CSV is written with the
        /// force flag and the window is closed. Any exception along the way is logged and the
        /// window stays open.
        /// </summary>
        private void OnButtonClick(object sender, System.Windows.RoutedEventArgs e)
        {
            ExecuteButton.Background = new SolidColorBrush(Colors.Gray);
            Button objButton = sender as Button;
            if (
                objButton != null &&
                objButton == ExecuteButton
            )
            {
                if (CmbBxAP.SelectedIndex.Equals(0))
                {
                    lblMsg.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    try
                    {
                        SetAccountNumericalValues(true);
                        WriteDataAcctApData(true);
                        statusBoxAddOnWindowCurrent.Close();
                    }
                    catch (Exception ex)
                    {
                        LogException(ex, "OnButtonClick");
                    }
                }
            }
        }
        /// <summary>
        /// Writes the function name, message and stack trace to the first output tab; every catch
        /// block in this class that logs uses it.
        /// </summary>
        private void LogException(Exception ex, string pFunctionName)
        {
            Output.Process("Error Function Name: " + pFunctionName + " | Exception: " + ex.Message + " | StackTrace: " + ex.StackTrace, PrintTo.OutputTab1);
        }
        /// <summary>
        /// Builds one Acct row per unique, non-Backtest account in AcctApDict and applies the
        /// grid's pending input according to the combo selection. The results go into the shared
        /// AcctAPDD entries. At the end it clears the grid inputs, so a second call in the same
        /// pass reads the stored values with zero adjustments.
        /// </summary>
        public ObservableCollection<Acct> LoadCollectionData()
        {
            ObservableCollection<Acct> objReturn = new ObservableCollection<Acct>();
            try
            {
                Dictionary<Account, double> dictUpdatedValue = new Dictionary<Account, double>();
                List<string> acctNameList = new List<string>();
                foreach (KeyValuePair<Account, double> kvp in AcctApDict)
                {
                    if (kvp.Key.Name == "Backtest") continue;
                    // Keys with a repeated name are skipped, so only the first one kept in the
                    // rebuilt dictionary is processed.
                    if (acctNameList.Contains(kvp.Key.Name)) continue;
                    acctNameList.Add(kvp.Key.Name);
                    dictUpdatedValue.Add(kvp.Key, kvp.Value);

                    double apAdjustment = 0;
                    double ddAdjustment = 0;
                    bool isChecked = false;

                    // Pending input comes from the grid row with the same account name; without
                    // one the adjustments stay 0 and the row counts as unchecked.
                    foreach (Acct item in dataGrid.Items)
                    {
                        if (item.account.Name.Equals(kvp.Key.Name))
                        {
                            apAdjustment = item.apAdjustment;
                            ddAdjustment = item.ddAdjustment;
                            isChecked = item.IsChecked;
                            break;
                        }
                    }

                    AccountAPDD acctAPDD = AcctAPDD.Find(a => a.AccountObj.Name.Equals(kvp.Key.Name));
                    double currAdjustedValue = 0;
                    // Both flags are cleared on each pass, so only the branch taken below can set
                    // them; WriteDataAcctApData uses them to choose its recalculation.
                    acctAPDD.AcctObj.IsChecked = false;
                    acctAPDD.AcctObj.IsAPAdjusted = false;
                    switch (CmbBxAP.SelectedIndex)
                    {
                        // Selection 5 resets checked accounts: uap and rap become the live
                        // CashValue rounded to 2 decimals, and udd and rdd become the
                        // AccountMargin setting. When the live account is not found, only the
                        // udd/rdd reset and the checked flag apply.
                        case 5:
                            if (isChecked)
                            {
                                Account acct = NinjaTrader.Cbi.Account.All.FirstOrDefault(f => f.Name.Equals(kvp.Key.Name));
                                try
                                {
                                    if (acct != null && !string.IsNullOrEmpty(acct.Name))
                                    {
                                        acctAPDD.AcctObj.uap = Math.Round(acct.Get(AccountItem.CashValue, Currency.UsDollar), 2);
                                        acctAPDD.AcctObj.rap = Math.Round(acct.Get(AccountItem.CashValue, Currency.UsDollar), 2);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogException(ex, "if condition inside LoadCollectionData");
                                }

                                acctAPDD.AcctObj.udd = _AccountNumericalValues.AccountMarginV;
                                acctAPDD.AcctObj.rdd = _AccountNumericalValues.AccountMarginV;
                                acctAPDD.AcctObj.IsChecked = true;
                            }
                            break;
                        // Selections 1 and 2 add the row's apAdjustment to uap or rap. For
                        // example, uap 51000 with an adjustment of 250 becomes 51250, and the
                        // returned row shows an adjustment of 0.
                        case 1:
                            currAdjustedValue = acctAPDD.AcctObj.uap;
                            currAdjustedValue += apAdjustment;
                            apAdjustment = 0;
                            acctAPDD.AcctObj.uap = currAdjustedValue;
                            acctAPDD.AcctObj.IsAPAdjusted = true;
                            break;
                        case 2:
                            currAdjustedValue = acctAPDD.AcctObj.rap;
                            currAdjustedValue += apAdjustment;
                            apAdjustment = 0;
                            acctAPDD.AcctObj.rap = currAdjustedValue;
                            acctAPDD.AcctObj.IsAPAdjusted = true;
                            break;
                        // Selections 3 and 4 do the same with ddAdjustment on udd or rdd but leave
                        // IsAPAdjusted false, so WriteDataAcctApData does not take its adjustment
                        // path for them.
                        case 3:
                            currAdjustedValue = acctAPDD.AcctObj.udd;
                            currAdjustedValue += ddAdjustment;
                            ddAdjustment = 0;
                            acctAPDD.AcctObj.udd = currAdjustedValue;
                            break;
                        case 4:
                            currAdjustedValue = acctAPDD.AcctObj.rdd;
                            currAdjustedValue += ddAdjustment;
                            ddAdjustment = 0;
                            acctAPDD.AcctObj.rdd = currAdjustedValue;
                            break;
                    }
                    // The returned row is a new Acct copied from the stored entry, so callers that
                    // edit it must write the values back to AcctAPDD themselves, as
                    // WriteDataAcctApData does.
                    objReturn.Add(
                        new Acct()
                        {
                            account = kvp.Key,
                            apAdjustment = apAdjustment,
                            ddAdjustment = ddAdjustment,
                            uap = acctAPDD.AcctObj.uap,
                            udd = acctAPDD.AcctObj.udd,
                            rap = acctAPDD.AcctObj.rap,
                            rdd = acctAPDD.AcctObj.rdd,
                            IsChecked = acctAPDD.AcctObj.IsChecked,
                            IsAPAdjusted=acctAPDD.AcctObj.IsAPAdjusted
                        }
                    );

                    // The new dictionary value is the adjusted figure; for selection 0 or 5 it
                    // stays 0.
                    dictUpdatedValue[kvp.Key] = currAdjustedValue;
                }

                AcctApDict = dictUpdatedValue;
                // Runs synchronously on the application dispatcher so the grid inputs are cleared
                // before the caller goes on; this keeps the second LoadCollectionData call in
                // WriteDataAcctApData from applying them again.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    foreach (Acct item in dataGrid.Items)
                    {
                        item.apAdjustment = 0;
                        item.ddAdjustment = 0;
                        item.IsChecked = false;
                    }
                }));
            }
            catch (Exception ex)
            {
                LogException(ex, "LoadCollectionData");
            }

            return objReturn;
        }
        /// <summary>
        /// True reads the three text boxes into the shared settings and saves them; false loads the
        /// saved settings and shows them in the text boxes.
        /// </summary>
        private void SetAccountNumericalValues(bool pIsFromApplyButton)
        {
            if (pIsFromApplyButton)
            {
                // The text is parsed with the current culture, while the file uses the invariant
                // culture; non-numeric text throws and is left to the caller's catch.
                _AccountNumericalValues.MaxMarginLimitV = Convert.ToDouble(MaxMarginLimit.Text);
                _AccountNumericalValues.AccountMarginV = Convert.ToDouble(AccountMargin.Text);
                _AccountNumericalValues.StartingBalanceV = Convert.ToDouble(StartingBalance.Text);

                SaveAccountNumericalValuesToFile();
            }
            else
            {
                ReadAccountNumericalValuesFromFile();

                MaxMarginLimit.Text=_AccountNumericalValues.MaxMarginLimitV.ToString();
                AccountMargin.Text=_AccountNumericalValues.AccountMarginV.ToString();
                StartingBalance.Text=_AccountNumericalValues.StartingBalanceV.ToString();
            }
        }
        /// <summary>
        /// Overwrites the settings file with a header line and one value line in invariant culture,
        /// creating the folder first when needed.
        /// </summary>
        private void SaveAccountNumericalValuesToFile()
        {
            try
            {
                string filePath = rcElvaliaTraderStatusBoxFolderPath + System.IO.Path.DirectorySeparatorChar + AccountNumericalValuesFileName;
                if (!Directory.Exists(rcElvaliaTraderStatusBoxFolderPath)) System.IO.Directory.CreateDirectory(rcElvaliaTraderStatusBoxFolderPath);

                using (StreamWriter sw = new StreamWriter(filePath, false))
                {
                    sw.WriteLine("MaxMarginLimit,AccountMargin,StartingBalance");

                    sw.WriteLine(_AccountNumericalValues.MaxMarginLimitV.ToString(CultureInfo.InvariantCulture) + "," +
                                _AccountNumericalValues.AccountMarginV.ToString(CultureInfo.InvariantCulture) + "," +
                                _AccountNumericalValues.StartingBalanceV.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch(Exception ex)
            {
                LogException(ex, "SaveAccountNumericalValuesToFile");
            }
        }
        /// <summary>
        /// Loads the first non-header line of the settings file into the shared settings.
        /// </summary>
        private void ReadAccountNumericalValuesFromFile()
        {
            try
            {
                string filePath = rcElvaliaTraderStatusBoxFolderPath + System.IO.Path.DirectorySeparatorChar + AccountNumericalValuesFileName;
                // When the file is missing, the current text box values are saved first so the
                // file exists before it is opened.
                if (!File.Exists(filePath)) SetAccountNumericalValues(true);
                using (StreamReader sr = new StreamReader(filePath))
                {
                    while(!sr.EndOfStream)
                    {
                        string[] values = sr.ReadLine().Split(',');
                        if (values[0].Equals("MaxMarginLimit")) continue;

                        // A line with fewer than three fields or a bad number throws; the
                        // exception is logged, and values parsed earlier on that line are kept.
                        _AccountNumericalValues.MaxMarginLimitV = Convert.ToDouble(values[0], CultureInfo.InvariantCulture);
                        _AccountNumericalValues.AccountMarginV = Convert.ToDouble(values[1], CultureInfo.InvariantCulture);
                        _AccountNumericalValues.StartingBalanceV = Convert.ToDouble(values[2], CultureInfo.InvariantCulture);

                        break;
                    }
                }
            }
            catch(Exception ex)
            {
                LogException(ex, "ReadAccountNumericalValuesFromFile");
            }
        }
        /// <summary>
        /// Applies pending grid input through LoadCollectionData, recomputes udd and rdd per
        /// account, and stores the results in AcctAPDD. It rewrites the CSV when the file is
        /// missing, when the caller forces it, or when any udd/rdd value changed.
        /// </summary>
        public void WriteDataAcctApData(bool pIsAPValueUpdated = false)
        {
            try
            {
                bool fileExists = true;
                string filePath = rcElvaliaTraderStatusBoxFolderPath + System.IO.Path.DirectorySeparatorChar + rcElvaliaStatusBoxFileName + ".csv";
                if (!Directory.Exists(rcElvaliaTraderStatusBoxFolderPath)) System.IO.Directory.CreateDirectory(rcElvaliaTraderStatusBoxFolderPath);
                if (!File.Exists(filePath)) fileExists = false;

                bool isTradingValueChanged = false;
                Account acct = null;
                
                // This first call applies and clears the grid adjustments and updates the shared
                // entries.
                foreach (Acct acc in LoadCollectionData())
                {
                    if(acc.account.Name=="Backtest")continue;

                    lock(Account.All)
                    {
                        acct = Account.All.FirstOrDefault(a => a.Name.Equals(acc.account.Name));
                    }

                    double udd = acc.udd;
                    double rdd = acc.rdd;

                    Collection<Execution> exec = null;
                    if (acct != null && !string.IsNullOrEmpty(acct.Name))
                    {
                        exec = acct.Executions;    
                    }
                    
                    // Unchecked accounts with executions get udd/rdd recomputed from current
                    // NetLiquidation, with the margin cap applied only when the last trade's
                    // ProfitPercent is zero or more.
                    if (!acc.IsChecked && exec != null && exec.Count > 0)
                    {
                        TradeCollection trades = SystemPerformance.Calculate(exec.ToList()).AllTrades;
                        bool isProfitableTrade = false;
                        if(trades.Count>0)
                        {
                            // The last trade is read with TradesCount as the index base, while
                            // Count guards the block.
                            Trade trade = trades[trades.TradesCount - 1];
                            isProfitableTrade = trade.ProfitPercent >= 0;
                        }
                        double currBalance = Math.Round(acct.Get(AccountItem.NetLiquidation, Currency.UsDollar), 2);

                        acc.udd = CalculateDD(acc.uap, currBalance,isProfitableTrade);
                        acc.rdd = CalculateDD(acc.rap, currBalance,isProfitableTrade);
                    }
                    else if (acc.IsAPAdjusted)
                    {
                        double currBalance = 0;
                        if (acct == null)
                        {
                            AccountAPDD tempAcctAPDD = AcctAPDD.Find(a => a.AccountObj.Name.Equals(acc.account.Name));
                            currBalance = Math.Round(tempAcctAPDD.AccountObj.Get(AccountItem.NetLiquidation, Currency.UsDollar), 2);
                        }
                        else
                            currBalance = Math.Round(acct.Get(AccountItem.NetLiquidation, Currency.UsDollar), 2);

                        acc.udd= CalculateDDOnAdjustment(acc.uap, currBalance);
                        acc.rdd= CalculateDDOnAdjustment(acc.rap, currBalance);
                    }
                    // Writes the recomputed values back so the next LoadCollectionData call and
                    // the CSV both see them.
                    AccountAPDD acctAPDD = AcctAPDD.Find(a => a.AccountObj.Name.Equals(acc.account.Name));
                    if (acctAPDD != null)
                    {
                        acctAPDD.AcctObj.uap = acc.uap;
                        acctAPDD.AcctObj.udd = acc.udd;
                        acctAPDD.AcctObj.rap = acc.rap;
                        acctAPDD.AcctObj.rdd = acc.rdd;
                    }

                    // Exact comparison with the udd/rdd values from before the recalculation; any
                    // difference forces the file write.
                    if (acc.udd != udd || acc.rdd != rdd) isTradingValueChanged = true;
                }

                if (!fileExists || pIsAPValueUpdated || isTradingValueChanged )
                {
                    // This second call sees cleared grid inputs and reset flags, so it returns the
                    // stored values in name order for writing.
                    ObservableCollection<Acct> items = new ObservableCollection<Acct>(LoadCollectionData().OrderBy(o => o.account.Name));

                    using (StreamWriter sw = new StreamWriter(filePath, false))
                    {
                        sw.WriteLine("Account,UAP,UDD,RAP,RDD");
                        List<string> lstAccounts = new List<string>();
                        foreach (Acct acc in items)
                        {
                            if (lstAccounts.Contains(acc.account.Name)) continue;
                            lstAccounts.Add(acc.account.Name);

                            if (acc.account.Name == "Backtest") continue;
                            // A udd or rdd of exactly 0 is written as the AccountMargin setting,
                            // so a zero never reaches the file.
                            sw.WriteLine(acc.account.Name + "," + acc.uap.ToString(CultureInfo.InvariantCulture) + "," + (acc.udd.Equals(0) ? _AccountNumericalValues.AccountMarginV : acc.udd).ToString(CultureInfo.InvariantCulture) + "," + acc.rap.ToString(CultureInfo.InvariantCulture) + "," + (acc.rdd.Equals(0) ? _AccountNumericalValues.AccountMarginV : acc.rdd).ToString(CultureInfo.InvariantCulture));
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                LogException(ex, "WriteDataAcctApData");
            }
        }
        /// <summary>
        /// Same rule as CalculateDD but always applies the cap. With defaults (limit 3000, margin
        /// 2500, start 50000): uap 50000 and balance 50200 give 50200 - 47500 = 2700, which lies
        /// between 2500 and 3000 and is capped to 2500. A balance of 54000 is above 53000, so the
        /// result is 54000 - 53000 = 1000.
        /// </summary>
        private double CalculateDDOnAdjustment(double pAPValue, double pCurrentBalance)
        {
            try
            {
                double maxMarginLimit = _AccountNumericalValues.MaxMarginLimitV;
                double accountMargin = _AccountNumericalValues.AccountMarginV;
                double startingBalance = _AccountNumericalValues.StartingBalanceV;

                double ldd = pAPValue - accountMargin;
                double diff = pCurrentBalance - ldd;

                
                if (pCurrentBalance <= startingBalance + maxMarginLimit)
                {
                    if (diff > accountMargin && diff < maxMarginLimit)
                    {
                        diff = accountMargin;
                    }
                }
                else if (pCurrentBalance > startingBalance + maxMarginLimit)
                {
                    if (pCurrentBalance >= maxMarginLimit)
                    {
                        ldd = startingBalance + maxMarginLimit;
                        diff = pCurrentBalance - ldd;
                    }
                }

                return diff;
            }
            catch (Exception)
            {
                // A failure returns -1, which the caller stores as the new udd or rdd.
                return -1;
            }
        }
        /// <summary>
        /// The result is the balance minus (AP value minus margin). With defaults, uap 51000 and
        /// balance 50800 give 50800 - 48500 = 2300, returned unchanged because it is not above
        /// 2500. After a winning trade, a value between margin and limit is capped to the margin. A
        /// balance above start plus limit is measured from that sum instead.
        /// </summary>
        private double CalculateDD(double pAPValue, double pCurrentBalance, bool pIsWinningTrade)
        {
            try
            {
                double maxMarginLimit = _AccountNumericalValues.MaxMarginLimitV;
                double accountMargin = _AccountNumericalValues.AccountMarginV;
                double startingBalance = _AccountNumericalValues.StartingBalanceV;

                double ldd = pAPValue - accountMargin;
                double diff = pCurrentBalance - ldd;

                if (pCurrentBalance <= startingBalance + maxMarginLimit)
                {
                    if (pIsWinningTrade && diff > accountMargin && diff < maxMarginLimit)
                    {
                        diff = accountMargin;
                    }
                }
                else if (pCurrentBalance > startingBalance + maxMarginLimit)
                {
                    if (pIsWinningTrade && pCurrentBalance >= maxMarginLimit)
                    {
                        ldd = startingBalance + maxMarginLimit;
                        diff = pCurrentBalance - ldd;
                    }
                }

                return diff;
            }
            catch (Exception)
            {
                return -1;
            }
        }
        #region KeyPress
        /// <summary>
        /// Every grid edit or check change recomputes the Execute button color.
        /// </summary>
        private void TextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            SetButtonColor();
        }
        private void CheckBox_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            SetButtonColor();
        }
        private void CheckBox_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            SetButtonColor();
        }
        private void TextBox_TextChanged_DD(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            SetButtonColor();
        }
        #endregion
        /// <summary>
        /// Clears a lone "0" when the box gets focus so the user can type a value directly.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox txtBox = (TextBox)sender;
            if (txtBox.Text.Equals("0"))
                txtBox.Text = string.Empty;
        }
        /// <summary>
        /// Restores "0" in an emptied box so it never holds empty text.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox txtBox = (TextBox)sender;
            if (string.IsNullOrEmpty(txtBox.Text))
                txtBox.Text = "0";
        }
        /// <summary>
        /// Hides the message, then shows it again only when index 0 is selected. The null checks
        /// cover the event firing before the controls are assigned.
        /// </summary>
        private void CmbBxAP_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (lblMsg != null)
                {
                    lblMsg.Visibility = System.Windows.Visibility.Collapsed;
                }
                if (lblMsg != null && CmbBxAP != null && CmbBxAP.SelectedItem != null && CmbBxAP.SelectedIndex.Equals(0))
                {
                    lblMsg.Visibility = System.Windows.Visibility.Visible;
                    return;
                }
            }
            catch (Exception ex)
            {
                LogException(ex, "CmbBxAP_SelectionChanged");
            }
        }
    }

    /// <summary>
    /// Pairs an Account with the Acct holding its stored values; AccountObj may be a live account
    /// or a name-only object read from the CSV.
    /// </summary>
    public class AccountAPDD
    {
        public Account AccountObj { get; set; }
        public Acct AcctObj { get; set; }
    }
}

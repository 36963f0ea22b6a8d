// Stand-in for NinjaTrader 8 (the host platform, which can't be had here): accounts, their
// connection and their executions, only as far as StatusBoxAddOn calls them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace NinjaTrader.Cbi
{
	public enum AccountItem { CashValue, NetLiquidation, RealizedProfitLoss, UnrealizedProfitLoss }

	public enum Currency { UsDollar }

	public enum ConnectionStatus { Connected, Disconnected }

	public enum MarketPosition { Long, Short }

	public class Account
	{
		private readonly Dictionary<AccountItem, double> items = new Dictionary<AccountItem, double>();

		public static Collection<Account> All { get; } = new Collection<Account>();

		public string Name { get; set; }

		public Collection<Execution> Executions { get; } = new Collection<Execution>();

		public event EventHandler<AccountItemEventArgs> AccountItemUpdate;

		public double Get(AccountItem accountItem, Currency currency)
		{
			items.TryGetValue(accountItem, out double value);
			return value;
		}

		// The platform's side: sets an item's value and tells the listeners.
		public void Update(AccountItem accountItem, double value)
		{
			items[accountItem] = value;
			AccountItemUpdate?.Invoke(this, new AccountItemEventArgs(this, accountItem, value));
		}
	}

	public class AccountItemEventArgs : EventArgs
	{
		public AccountItemEventArgs(Account account, AccountItem accountItem, double value)
		{
			Account = account;
			AccountItem = accountItem;
			Value = value;
		}

		public Account Account { get; }
		public AccountItem AccountItem { get; }
		public double Value { get; }
	}

	public static class Connection
	{
		public static event EventHandler<ConnectionStatusEventArgs> ConnectionStatusUpdate;

		// The platform's side: tells the listeners that the connection's status changed.
		public static void Update(ConnectionStatus status)
		{
			ConnectionStatusUpdate?.Invoke(null, new ConnectionStatusEventArgs(status));
		}
	}

	public class ConnectionStatusEventArgs : EventArgs
	{
		public ConnectionStatusEventArgs(ConnectionStatus status) { Status = status; }

		public ConnectionStatus Status { get; }
	}

	public class Execution
	{
		public MarketPosition MarketPosition { get; set; }
		public double Price { get; set; }
	}

	public class Trade
	{
		public Trade(Execution entry, Execution exit)
		{
			ProfitPercent = (exit.Price - entry.Price) / entry.Price * (entry.MarketPosition == MarketPosition.Long ? 1 : -1);
		}

		public double ProfitPercent { get; }
	}

	public class TradeCollection : Collection<Trade>
	{
		public int TradesCount => Count;
	}

	public class SystemPerformance
	{
		public TradeCollection AllTrades { get; } = new TradeCollection();

		// Pairs entries and exits in order: an execution on the open entries' side opens one more,
		// one on the other side closes the oldest open entry.
		public static SystemPerformance Calculate(List<Execution> executions)
		{
			SystemPerformance performance = new SystemPerformance();
			List<Execution> openEntries = new List<Execution>();
			foreach (Execution execution in executions)
			{
				if (openEntries.Count > 0 && openEntries[0].MarketPosition != execution.MarketPosition)
				{
					performance.AllTrades.Add(new Trade(openEntries[0], execution));
					openEntries.RemoveAt(0);
				}
				else
					openEntries.Add(execution);
			}
			return performance;
		}
	}
}

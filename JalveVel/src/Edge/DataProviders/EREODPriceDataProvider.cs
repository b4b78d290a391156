/*
 * Serves end-of-day price bars and company names from a master snapshot file whose path comes from
 * PathResolver. Initialize wraps that file in a SnapshotInfoProxy and sets IsInitialized.
 * GetPrices and GetLastDate go through EnsureInit, so they open the snapshot on first use.
 * GetPrices copies snapshot bars into PriceData rows, and PopulateCompanyNames fills in only blank
 * names from the snapshot.
 */
using System;
using System.Collections.Generic;
using JalveVel.Business;
using JalveVel.Core;
using JalveVel.Edge.Scripting.DataProvider;
using Serilog;

namespace JalveVel.Edge.DataProviders
{

	/// <summary>
	/// EREOD price data provider — reads prices and names from the master snapshot.
	/// </summary>
	public sealed class EREODPriceDataProvider : PriceDataProvider
	{
		/// <summary>
		/// Set by Initialize and null until then; every lookup in this class goes through it.
		/// </summary>
		private SnapshotInfoProxy masterSnapshot;

		public const string GlobalName = "JalveVel";

		#region Constructors

		public EREODPriceDataProvider()
		{
			Name = GlobalName;
			DisplayName = GlobalName;
			Description = "Gets prices from JalveVel Master Data";
		}

		#endregion

		#region PriceDataProvider members

		public override List<SymbolInfo> GetAllSymbols()
		{
			return new List<SymbolInfo>();
		}

		public override void Initialize()
		{
			string masterPath = PathResolver.LocalAppMasterUsaEodSnapshotFilename;

			masterSnapshot = new SnapshotInfoProxy(masterPath);
			IsInitialized = true;
		}

		internal override DataManagerBase DataManager
		{
			get
			{
				return new PriceDataProviderDataManager(this);
			}
		}

		#endregion

		#region Internal Methods

		public override PriceDataCollection GetPrices(string symbol, DateTime from, DateTime to, int limit)
		{
			EnsureInit();

			// Stays null when the snapshot lacks the symbol or an exception is caught, so callers
			// get null rather than an empty collection in those cases.
			PriceDataCollection prices = null;

			// Unset arguments widen to an open range. A negative limit becomes int.MaxValue, so a
			// limit of -1 asks for every bar.
			if (from == default) from = DateTime.MinValue;
			if (to == default) to = DateTime.MaxValue;
			if (limit < 0) limit = int.MaxValue;

			try
			{
				if (masterSnapshot.ContainsSymbol(symbol))
				{
					prices = new PriceDataCollection();

					var bars = masterSnapshot.GetBars(symbol, from, to, limit);
					prices.Name = masterSnapshot.GetName(symbol);

					foreach (Bar bar in bars)
					{
						// Each bar is checked against the widened range before it is copied, so
						// bars the snapshot returns outside from..to are dropped.
						if (bar.Date >= from && bar.Date <= to)
						{
							PriceData pd = new PriceData
							{
								Open = bar.Open,
								High = bar.High,
								Low = bar.Low,
								Close = bar.Close,
								Vol = bar.Volume,
								Date = bar.Date
							};
							prices.Add(pd);
						}
					}
				}
			}
			catch (Exception e)
			{
				// Failures are logged at debug level and swallowed; whatever prices holds at that
				// point is returned.
				Log.Debug("Exception caught while fetching symbol: {0}, from {1}, to {2}",
					symbol, from.ToShortDateString(), to.ToShortDateString());
				Log.Debug(e, "Exception");
			}

			return prices;
		}

		public override PriceDataCollection GetPrices(string symbol)
		{
			return new PriceDataCollection();
		}

		public override void PopulateCompanyNames(List<SymbolInfo> symbolInfos)
		{
			try
			{
				foreach (SymbolInfo si in symbolInfos)
				{
					// Names that are already set are kept, and a blank name is filled only when
					// TryGetName finds the symbol.
					if (string.IsNullOrEmpty(si.Name) &&
						masterSnapshot.TryGetName(si.Symbol, out string name))
					{
						si.Name = name;
					}
				}
			}
			catch (Exception e)
			{
				Log.Debug("EREODPriceDataProvider Exception caught while Populating company names");
				Log.Debug(e, "Exception");
			}
		}
		#endregion

		private void EnsureInit()
		{
			if (!IsInitialized) Initialize();
		}

		public override bool IsSelectable() => true;
		public override bool IsAvailable() => true;
		public override bool IsRestricted() => false;
		public override bool IsConfigurable() => false;
		public override bool ProvidesSymbolLists() => false;

		public override DateTime? GetLastDate()
		{
			DateTime? lastDate = null;
			this.EnsureInit();

			if (this.masterSnapshot != null)
			{
				lastDate = this.masterSnapshot.LatestDate;
			}
			return lastDate;
		}
	}
}

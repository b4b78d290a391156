/*
 * Holds the settings for one price-data snapshot: the name, description and user file name, which
 * price data provider to use, which symbols to take, and the date window. The two history flags
 * and the From/To values are kept as entered, and CalculateFrom and CalculateTo turn them into the
 * actual start and end days when asked. The provider is looked up by PriceDataProviderName and
 * initialized on first use unless SetDataProvider has supplied one. When no symbol list was set,
 * the symbols come from that provider.
 */
using System;
using System.Collections.Generic;

using System.Windows.Forms;
using SpreadsheetGear;
using Serilog;
using System.IO;

namespace JalveVel.Edge {
	[Serializable]
	public sealed class SnapshotDefinition : ConfigurationDefinition {
		#region Fields

		public static readonly DateTime AllHistoryFrom = new DateTime(1900, 1, 1);
		private JalveVel.Edge.DataProviders.PriceDataProvider dataProvider = null;
		private List<SymbolInfo> symbolInfos = null;
		private bool useAllHistory;
		private bool useMostRecentYears;
		private int mostRecentYears;
		private DateTime from;
		private DateTime to;
		private string snapshotName = String.Empty;
		private string snapshotDescription = String.Empty;
		private string snapshotUserFilename = String.Empty;
		private string priceDataProviderName = String.Empty;

		#endregion

		#region Properties

		public string SnapshotName {
			get { return snapshotName; }
			set { snapshotName = value; }
		}

		public string SnapshotDescription {
			get { return snapshotDescription; }
			set { snapshotDescription = value; }
		}

		public string SnapshotUserFilename {
			get { return snapshotUserFilename; }
			set { snapshotUserFilename = value; }
		}

		public string PriceDataProviderName {
			get { return priceDataProviderName; }
			set { priceDataProviderName = value; }
		}

		/// <summary>
		/// Tells GetSymbolInfos what to do when symbolInfos is null. True means no list was given,
		/// so the provider is asked for symbols. False means an empty list was given on purpose, so
		/// no symbols are returned.
		/// </summary>
		private bool symbolInfosWasNull = true;
		
		public List<SymbolInfo> SymbolInfos {
			get { return symbolInfos; }
			// An empty list is not stored. It becomes null with the flag cleared, so
			// GetSymbolInfos returns a new empty list instead of asking the provider for every
			// symbol.
			set {
				if (value != null && value.Count == 0) {
					symbolInfos = null;
					symbolInfosWasNull = false;
				} else {
					symbolInfos = value;
					symbolInfosWasNull = true;
				}
			}
		}

		public List<SymbolInfo> GetSymbolInfos() {
			List<SymbolInfo> r = new List<SymbolInfo>();
			if (symbolInfos == null) {
					if (symbolInfosWasNull) {
						r = getSymbolInfosFromDefinitionSettings();
					}
			} else {
				r = symbolInfos;
			}
			return r;
		}
	
		private List<SymbolInfo> getSymbolInfosDirect() {
			return symbolInfos;
		}

		/// <summary>
		/// Returns an empty list when the provider does not supply symbol lists. Calling this also
		/// triggers GetDataProvider's lazy lookup and initialization.
		/// </summary>
		private List<SymbolInfo> getSymbolInfosFromDefinitionSettings() {
			JalveVel.Edge.DataProviders.PriceDataProvider dp = GetDataProvider();
			List<SymbolInfo> r = new List<SymbolInfo>();
			
			if (dp.ProvidesSymbolLists()) {
				r = dp.GetAllSymbols();
			}
			return r;
		}

		public bool UseAllHistory {
			get { return useAllHistory; }
			set { useAllHistory = value; }
		}

		public bool UseMostRecentYears {
			get { return useMostRecentYears; }
			set { useMostRecentYears = value; }
		}
		
		public int MostRecentYears {
			get { return mostRecentYears; }
			set { mostRecentYears = value; }
		}
		
		public DateTime From {
			get { return from; }
			set { from = value; }
		}

		/// <summary>
		/// Chooses the start day in priority order: all history first, then the most recent years,
		/// then the stored From. For example, with MostRecentYears 2 the start is two years and
		/// seven days before now, with the time cut to midnight.
		/// </summary>
		public DateTime CalculateFrom() {
			DateTime df;
			if (this.UseAllHistory) {
				df = AllHistoryFrom;
			} else {
				if (this.UseMostRecentYears) {
					DateTime dt = DateTime.Now;
					dt = dt.AddYears(-MostRecentYears);
					df = dt.AddDays(-7); //give a little extra history to make sure we get at least the desired # of years
				} else {
					df = From;
				}
			}
			return df.Date;
		}
		
		public DateTime To {
			get { return to; }
			set { to = value; }
		}

		/// <summary>
		/// In either automatic mode the window ends today. Only the manual mode uses the stored To
		/// value.
		/// </summary>
		public DateTime CalculateTo() {
			DateTime dt;
			if (this.UseAllHistory || this.UseMostRecentYears) {
				dt = DateTime.Now.Date;
			} else {
				dt = To;
			}
			return dt.Date;
		}

		#endregion
		#region Methods

		/// <summary>
		/// The argument is a bare name without an extension. It is placed in the user snapshots
		/// folder and ".erd" is appended.
		/// </summary>
		public static string GetFullSnapshotFilename(string snapshotFilename) {
			return Path.Combine(JalveVel.Core.PathResolver.UserSnapshotsDir, snapshotFilename) + ".erd";
		}

		public string GetFullSnapshotFilename() {
			return GetFullSnapshotFilename(SnapshotUserFilename);
		}

		public void SetDataProvider(JalveVel.Edge.DataProviders.PriceDataProvider dataProvider) {
			this.dataProvider = dataProvider; 
		}

		/// <summary>
		/// The provider is resolved by its global name and initialized only once, then cached. A
		/// provider passed to SetDataProvider skips both the lookup and Initialize.
		/// </summary>
		public JalveVel.Edge.DataProviders.PriceDataProvider GetDataProvider() {
			if (dataProvider == null) {
				dataProvider = JalveVel.Edge.DataProviders.Providers.GetDataProviderByGlobalName(priceDataProviderName);
				dataProvider.Initialize();
			}
			return dataProvider;
		}

		/// <summary>
		/// By default the snapshot uses the most recent two years. The 18-month From and today's To
		/// only matter once both history flags are turned off.
		/// </summary>
		public SnapshotDefinition() {
			UseAllHistory = false;
			UseMostRecentYears = true;
			MostRecentYears = 2;
			From = DateTime.Today.AddMonths(-18);
			to = DateTime.Today;
		}

		#endregion
	}
}

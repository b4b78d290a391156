/*
 * Reads price series from a workbook through the data manager that DataManagerFactory returns for
 * "WORKBOOK". The file name, sheet name and splits file name are passed as its parameters.
 * GetAllSymbols and GetPrices build the same three-key parameter set on every call, and Initialize
 * clears the factory cache after base initialization. Equals and GetHashCode use the same three
 * properties, so providers pointing at the same workbook, sheet and splits file compare equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalveVel.Edge.Scripting.DataProvider;

namespace JalveVel.Edge.DataProviders
{
	public sealed class ExcelSymbolLookupPriceDataProvider : PriceDataProvider
	{
		public const string GlobalName = "Excel Symbol Lookup";

		#region Properties

		public string SheetName
		{
			get;
			set;
		}

		public string Filename
		{
			get;
			set;
		}

		public string SplitsFilename
		{
			get;
			set;
		}

		#endregion

		#region Constructors


		public ExcelSymbolLookupPriceDataProvider()
		{
			Name = GlobalName;
		}

		#endregion

		#region PriceDataProvider members

		public override void Initialize()
		{
			base.Initialize();
			DataManagerFactory.Instance.ClearCache();
		}

		public override List<SymbolInfo> GetAllSymbols()
		{
			Dictionary<string, object> parameters = new Dictionary<string, object>();
			parameters["FILENAME"] = Filename;
			parameters["SHEETNAME"] = SheetName;
			parameters["SPLITSFILENAME"] = SplitsFilename;
			// The three keys must match those in GetPrices so both calls ask the factory for a
			// manager with the same parameters.
			ERWorkbookSeriesDataManager dataManger = DataManagerFactory.Instance.GetDataManager("WORKBOOK", parameters) as ERWorkbookSeriesDataManager;

			return dataManger.GetSymbolInfos();
		}

		/// <summary>
		/// The whole stored series is returned; from, to and limit appear only in the log message.
		/// </summary>
		public override PriceDataCollection GetPrices(string symbol, DateTime from, DateTime to, int limit)
		{
			PriceDataCollection prices = new PriceDataCollection();

			try
			{
				Dictionary<string, object> parameters = new Dictionary<string, object>();
				parameters["FILENAME"] = Filename;
				parameters["SHEETNAME"] = SheetName;
				parameters["SPLITSFILENAME"] = SplitsFilename;
				ERWorkbookSeriesDataManager dataManger = DataManagerFactory.Instance.GetDataManager("WORKBOOK", parameters) as ERWorkbookSeriesDataManager;
				if (dataManger != null)
				{
					CommonDataProvider commonDataProvider = dataManger.GetData(symbol) as CommonDataProvider;

					double[] open = commonDataProvider["OPEN"];
					double[] high = commonDataProvider["HIGH"];
					double[] low = commonDataProvider["LOW"];
					double[] close = commonDataProvider["CLOSE"];
					double[] volume = commonDataProvider["VOLUME"];
					double[] adjClose = commonDataProvider["ADJCLOSE"];
					double[] dates = commonDataProvider["DATE"];

					// The DATE array's length drives the loop, and each field array is read at the
					// same index i, so every field array needs at least as many entries as DATE.
					int length = dates.Length;
					for (int i = 0; i < length; i++)
					{
						PriceData priceData = new PriceData();
						priceData.Open = open[i];
						priceData.High = high[i];
						priceData.Low = low[i];
						priceData.Close = close[i];
						priceData.Vol = volume[i];
						// Dates are stored as OLE Automation doubles: the integer part counts
						// days, and the fraction is the time of day.
						priceData.Date = DateTime.FromOADate(dates[i]);
						prices.Add(priceData);
					}
				}
			}
			catch (Exception e)
			{
				// Errors are logged at debug level and swallowed, so rows added before a failure
				// are still returned.
				Serilog.Log.Debug("Exception caught while fetching symbol: {0}, from {1}, to {2}",
					symbol, from.ToShortDateString(), to.ToShortDateString());
				Serilog.Log.Debug(e, "Exception");
			}

			return prices;
		}

		public override PriceDataCollection GetPrices(string symbol)
		{
			return new PriceDataCollection();
		}
		#endregion

		public override bool IsAvailable()
		{
			return false;
		}

		public override bool IsConfigurable()
		{
			return true;
		}

		public override bool IsRestricted()
		{
			return false;
		}

		public override bool ProvidesSymbolLists()
		{
			return true;
		}

		public override bool IsSelectable()
		{
			return false;
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			ExcelSymbolLookupPriceDataProvider otherDP = obj as ExcelSymbolLookupPriceDataProvider;
			if (otherDP == null)
				return false;

			// Comparisons are ordinal and case-sensitive, and two null file names count as equal.
			if (string.CompareOrdinal(otherDP.Filename, this.Filename) != 0)
				return false;

			if (string.CompareOrdinal(otherDP.SplitsFilename, this.SplitsFilename) != 0)
				return false;

			if (string.CompareOrdinal(otherDP.SheetName, this.SheetName) != 0)
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(Filename, SplitsFilename, SheetName);
		}
	}
}

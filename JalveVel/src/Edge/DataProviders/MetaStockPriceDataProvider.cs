/*
 * Serves end-of-day prices from MetaStock folders. Setting RootFolder scans that folder and every
 * nested subfolder, and for each folder MSDataManager recognises as MetaStock it maps every symbol
 * to that folder; a symbol found in several folders keeps the last one visited. GetAllSymbols
 * lists the mapped symbols, and GetPrices opens the mapped folder and keeps the bars whose dates
 * fall in the requested range. The map changes only when RootFolder is set, so symbols written to
 * disk later are not seen until it is set again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JalveVel.Core;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Tasks;
using Serilog;

namespace JalveVel.Edge.DataProviders
{
    public sealed class MetaStockPriceDataProvider : PriceDataProvider
    {
        public const string GlobalName = "MetaStock";
        string rootFolder;
        /// <summary>
        /// Symbol to folder; the default string comparer makes lookups case-sensitive.
        /// </summary>
        private Dictionary<string,string> directoryLookup;
        public String RootFolder
        {
            get { return rootFolder; }
            set
            {
                // Each set adds to the existing map without clearing it, and a folder that does
                // not exist adds nothing.
                rootFolder = value;
                initializeDirectoryLookup(value);
            }
        }

        public MetaStockPriceDataProvider()
        {
            Name = GlobalName;
            Description = "Gets EOD Price Data From MetaStock Files";
            directoryLookup = new Dictionary<string, String>();
        }

        private void initializeDirectoryLookup(string dir)
        {
            if (System.IO.Directory.Exists(dir))
            {
                processDirectory(dir);
                initializeSubDirectory(dir);
            }
        }

        private void initializeSubDirectory(string dir)
        {
            // Depth-first: each child is processed, then its own children, before the next
            // sibling.
            foreach (var sdir in System.IO.Directory.GetDirectories(dir))
            {
                processDirectory(sdir);
                initializeSubDirectory(sdir);
            }
        }

        private void processDirectory(string dir)
        {
            if (MSDataManager.IsMetaStockDir(dir))
            {
                foreach (SymbolInfo info in getSymbolsInDir(dir))
                {
                    directoryLookup[info.Symbol] = dir;
                }
            }
        }

        private List<SymbolInfo> getSymbolsInDir(string dir)
        {
            var result = new List<SymbolInfo>();
            if (MSDataManager.IsMetaStockDir(dir))
            {
                var msDataManager = new MSDataManager(dir);
                var dt = msDataManager.GetSymbolList();
                foreach (DataRow row in dt.Rows)
                {
                    // Only the first two columns of the symbol table are read, both trimmed.
                    var info = new SymbolInfo(row[0].ToString().Trim(), row[1].ToString().Trim());
                    result.Add(info);
                }
            }
            return result;
        }

        public override List<SymbolInfo> GetAllSymbols()
        {
            var result = new List<SymbolInfo>();
            var l = directoryLookup.Keys;
            foreach (string symbol in l)
            {
                // Only the symbol is carried over; the second column read during the scan is not
                // kept in the map.
                SymbolInfo info = new SymbolInfo(symbol);
                result.Add(info);
            }
            return result;
        }

        public override PriceDataCollection GetPrices(string symbol, DateTime from, DateTime to, int limit)
        {
            var result = new PriceDataCollection();
            if (directoryLookup.ContainsKey(symbol))
            {
                var msDataManager = new MSDataManager(directoryLookup[symbol]);
                try
                {
                    // Any exception from here on is logged at debug level, and whatever bars were
                    // already added are still returned.
                    var dm = msDataManager.GetData(symbol) as CommonDataProvider;
                    var O = dm["OPEN"];
                    var H = dm["HIGH"];
                    var L = dm["LOW"];
                    var C = dm["CLOSE"];
                    var V = dm["VOLUME"];
                    var AC = dm["ADJCLOSE"];
                    var D = dm["DATE"];

                    for (int i = 0; i < D.Length; ++i)
                    {
                        // Dates are OLE Automation day numbers; both bounds are inclusive, so with
                        // from and to both at the same midnight, a bar stamped exactly at that
                        // midnight is kept.
                        var date = DateTime.FromOADate(D[i]);
                        if (date >= from && date <= to)
                        {
                            var pd = new PriceData();
                            pd.Open = O[i];
                            pd.High = H[i];
                            pd.Low = L[i];
                            pd.Close = C[i];
                            pd.Vol = V[i];
                            pd.Date = date;
                            result.Add(pd);
                        }
                    }

                }
                catch (Exception e)
                {
                    Log.Debug("Exception caught while fetching symbol: {0}, from {1}, to {2}",
                            symbol, from.ToShortDateString(), to.ToShortDateString());
                    Log.Debug(e, "Exception");

                }
            }
            return result;
        }

        public override PriceDataCollection GetPrices(string symbol)
        {
            // The overload without a range always returns an empty collection.
            return new PriceDataCollection();
        }

        public override bool IsAvailable()
        {
            return true;
        }

        public override bool IsRestricted()
        {
            return false;
        }

        public override bool IsConfigurable()
        {
            return true;
        }

        public override bool ProvidesSymbolLists()
        {
            return true;
        }

    }
}

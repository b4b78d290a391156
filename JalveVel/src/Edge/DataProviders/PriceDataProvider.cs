using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using JalveVel.Edge.Indicators;
using JalveVel.Edge.Scripting.DataProvider;

namespace JalveVel.Edge.DataProviders;

/// <summary>
/// Base for every price source; the XML-ignored state below is rebuilt at runtime and never written
/// to the saved provider list.
/// </summary>
public abstract class PriceDataProvider: ConfigurationDefinition
{ 
    [XmlIgnore]
    public bool IsInitialized { get; set; }

    /// <summary>
    /// For any custom initialization code (called only once)
    /// </summary>
    public virtual void Initialize()
    {
    }

    public abstract List<SymbolInfo> GetAllSymbols();

    /// <summary>
    /// Default returns an empty collection, so a provider that does not override this yields no
    /// bars rather than failing; default dates and a limit of -1 mean "unbounded" to overriding
    /// providers.
    /// </summary>
    public virtual PriceDataCollection GetPrices(string symbol, DateTime from = default, DateTime to = default, int limit = -1)
    {
        return new PriceDataCollection();
    }

    /// <summary>
    /// True if this provider can supply per-bar (intraday) data through the
    /// time-bounded GetPrices overloads. EOD-only providers leave it false.
    /// </summary>
    public virtual bool SupportsIntraday => false;

    public virtual PriceDataCollection GetPrices(string symbol, DateTime from, DateTime to, int limit, DataCycle fetchCycle,
        bool includePrePost = false)
    {
        // A null cycle is treated as daily and passes through to the date-bounded overload.
        if (fetchCycle != null && fetchCycle.IsIntraday)
        {
            throw new NotSupportedException("Data provider '" + Name + "' does not provide intraday data.");
        }
        
        // Providers that override SupportsIntraday must also override this overload, or intraday
        // requests still reach the daily path.
        return GetPrices(symbol, from, to, limit);
    }

    public abstract PriceDataCollection GetPrices(string symbol);

    /// <summary>
    /// Describes why this provider last failed to return data for a symbol, so the
    /// data-provider console can show the actual reason rather than silence. Returns
    /// null when the last attempt succeeded or the provider doesn't report it.
    /// </summary>
    public virtual string DescribeLastFailure(string symbol)
    {
        return null;
    }

    public virtual List<string> GetSymbolLists() { return new List<string>(); }
    public abstract bool IsAvailable();
    public abstract bool IsRestricted();
    public abstract bool ProvidesSymbolLists();
    public virtual void PopulateCompanyNames(List<SymbolInfo> symbolInfos) { }

    internal virtual DataManagerBase DataManager { get { return null; } }

    /// <summary>
    /// Returns only the last update date.  Used by Norgate, GetPrices returns the whole set which is very slow.    
    /// </summary>
    public virtual DateTime? GetLastDate()
    {
        DateTime? lastdate = null;

        // Probes with a single well-known symbol and limit 1; a provider that cannot serve this
        // symbol reports null, not an error.
        var testdata = GetPrices("MSFT", default, default, 1);
        if (testdata.Count > 0)
        {
            // Takes the last element, so this relies on the collection being sorted oldest first.
            lastdate = testdata[testdata.Count - 1].Date;
        }
        
        return lastdate;
    }
}

namespace JalveVel.Edge.Scripting.DataProvider;

using System;
using System.Collections;

/// <summary>
/// DataManager for inmemory
/// </summary>
internal sealed class MemoryDataManager : DataManagerBase
{
    private DataManagerBase InnerDataManager;

    /// <summary>
    /// Add a new packet to the streaming datas
    /// </summary>
    /// <param name="dp"></param>
    public void AddNewPacket(DataPacket dp)
    {
        string key = dp.Symbol;
        // Symbols ending "=X" are stored without that suffix, e.g. "EURUSD=X" becomes "EURUSD", so
        // GetData must be called with the shortened code.
        if (key.EndsWith("=X")) key = key[0..^2];
        CommonDataProvider e = htStreaming[key] as CommonDataProvider;
        if (e == null)
        {
            e = CommonDataProvider.Empty;
            htStreaming[key] = e;
        }
        // Packets for a symbol accumulate here until GetData moves them into the historical entry.
        e.Merge(dp);
    }

    /// <summary>
    /// Remove the specified symbol
    /// </summary>
    /// <param name="Symbol"></param>
    public void RemoveSymbol(string Symbol)
    {
        // The tables are static, so this removes the symbol for every MemoryDataManager instance.
        htHistorical.Remove(Symbol);
        htStreaming.Remove(Symbol);
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="InnerDataManager"></param>
    public MemoryDataManager(DataManagerBase InnerDataManager)
    {
        this.InnerDataManager = InnerDataManager;
    }

    /// <summary>
    /// Get data for specified instrument. It is a combination of InnerDataManager and streaming data.
    /// </summary>
    /// <param name="Code"></param>
    /// <returns></returns>
    public override IDataProvider GetData(string Code)
    {
        CommonDataProvider cdp = (CommonDataProvider)htHistorical[Code];

        if (cdp == null)
        {
            if (InnerDataManager != null)
            {
                // The window is copied before the fetch so the inner manager loads only this
                // manager's time range.
                InnerDataManager.StartTime = StartTime;
                InnerDataManager.EndTime = EndTime;
                cdp = InnerDataManager[Code] as CommonDataProvider;
                // Throws if the inner manager returns null or something other than a
                // CommonDataProvider.
                cdp.DataManager = this;
            }
            else
            {
                cdp = CommonDataProvider.Empty;
            }
            // Cached on first access, so later changes to StartTime or EndTime do not reload this
            // symbol.
            htHistorical[Code] = cdp;
        }

        CommonDataProvider oRealtime = (CommonDataProvider)htStreaming[Code];
        if (oRealtime != null)
        {
            // Pending live data is merged into the cached history and then cleared, so each packet
            // is merged only once.
            cdp.Merge(oRealtime);
            oRealtime.ClearData();
        }
        cdp.SetStringData("Code", Code);
        return cdp;
    }

    /// <summary>
    /// Static, so every instance shares one cache; Hashtable returns null for missing keys instead
    /// of throwing.
    /// </summary>
    static Hashtable htStreaming = new Hashtable();
    static Hashtable htHistorical = new Hashtable();
}

using System;
using System.Threading.Tasks;

namespace JalveVel.Edge.DataProviders
{
    /// <summary>
    /// Establishes a basic interface for Intraday data that subclasses are able to subclass and override to provide additional functionality specific to intraday data.
    /// The ItickDataHelper can get passed non-intradayspecific providers, like a ExcelSymbolLookupPriceDataProvider. This means that the interface has to handle both,
    /// which hopefully doesn't make it too fragile.
    ///
    /// Note that this class must remain abstract because the intraday providers must also subclass ConfigurationDefinition in order to be cleanly serialized
    /// together.
    ///
    /// IntradayPriceDataProvider --> ConfigurationDefinition
    ///
    /// IntradayTOSDataProvider:IntradayPriceDataProvider
    /// IntradayFMPDataProvider:IntradayPriceDataProvider
    /// </summary>
    public abstract class IntradayPriceDataProvider : ConfigurationDefinition
    {
        /// <summary>
        /// Set if the underlying datasource has updated, such as can be detected by an Rtd service
        /// </summary>
        public event EventHandler<EventArgs> DataUpdated;

        /// <summary>
        /// Subclasses can implement this to indicate if this provider is available. This enables us to return it as a Selectable provider
        /// </summary>
        /// <returns></returns>
        public abstract bool IsAvailable();


        /// <summary>
        /// Certain providers like TOS can be restricted with regards to which symbols may be asked for. Subclasses can implement this to indicate whether it has symbol restrictions
        /// </summary>
        /// <returns></returns>
        public abstract bool IsRestricted();

        /// <summary>
        /// Returns intraday data for the symbol and the dataName. Not all symbols are supported by all data providers, although TOS is generally pretty good. Ideally, you would use
        /// GetBar instead, for a list of recognized dataName values for this method. Setting the enableIntraday toggle on the Itick component necessarily set the data to be endOfDay.
        /// The type of data returned is Either a double or a DateTime. Use an appropriate GetDouble or GetDateTime method to avoid boxing/unboxing.
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="dataName"></param>
        /// <returns>object of type double or type DateTime, generally! </returns>
        public abstract object GetData(string symbol, string dataName);

        /// <summary>
        /// Returns intraday data for the symbol and the dataName. Not all symbols are supported by all data providers, although TOS is generally pretty good. Ideally, you would use
        /// GetBar instead, for a list of recognized dataName values For this method. Setting the enableIntraday toggle on the Itick component necessarily set the data to be endOfDay.
        /// The type of data returned is Either a double or a DateTime. Use an appropriate GetDouble or GetDateTime method to avoid boxing/unboxing.
        /// </summary>
        /// <returns>Task with data of type double or type DateTime, generally! </returns>
        public abstract Task<object> GetDataAsync(string symbol, string dataName);

        /// <summary>
        /// Returns intraday data for the symbol and the dataName as a double. Not all symbols are supported by all data providers, although TOS is generally pretty good. Also, the data rate is throttled by most
        /// services, so it's best to ask for all you need at once, rather than repeated GetData calls for each quote. Setting the enableIntraday toggle on the Itick component necessarily set the
        /// data to be endOfDay.
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="dataName"></param>
        /// <returns>The value as a double. NaN values signify missing/unsupported values.</returns>
        public abstract double GetDoubleData(string symbol, string dataName);

        /// <summary>
        /// Returns intraday data for the symbol and the dataName. Not all symbols are supported by all data providers, although TOS is generally pretty good. Ideally, you would use
        /// GetBar instead, for a list of recognized dataName values for this method. Setting the enableIntraday toggle on the Itick component necessarily set the data to be endOfDay.
        /// The type of data returned is of type double. This is the task of such a method.
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="dataName"></param>
        /// <returns>double task as generally supported by TOS! </returns>
        public abstract Task<double> GetDoubleDataAsync(string symbol, string dataName);

        /// <summary>
        /// Returns intraday bar data for the symbol. Not all symbols are supported by all data providers, although TOS is generally pretty good. Also, the data rate is throttled by most
        /// services, so it's best to ask for all you need at once, rather than repeated GetData calls for each quote. Setting the enableIntraday toggle on the Itick component necessarily set the
        /// data to be endOfDay.
        /// </summary>
        /// <param name="symbol"></param>
        /// <returns>Ideally a Bar with high, low, open, close, and volume values, although this depends on the data provider. NaN values signify missing/unsupported values.</returns>
        public abstract Bar GetBar(string symbol);

        /// <summary>
        /// Used by subscribers to notify them when new intraday data is available.
        /// </summary>
        /// <param name="e"></param>
        protected void raiseDataUpdated(EventArgs e)
        {
            // Copying through ?. skips the call when there are no subscribers.
            DataUpdated?.Invoke(this, e);
        }

        /// <summary>
        /// This method is a bit unnecessary but I want to ensure dynamically configured components, once configured, attach to real-time data sources.
        /// </summary>
        public virtual void Initialize()
        {
        }
    }
}

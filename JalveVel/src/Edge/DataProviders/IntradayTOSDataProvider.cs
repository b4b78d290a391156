using JalveVel.Properties;
using JalveVel.RTD;
using Serilog;
using System;
using System.Threading.Tasks;

namespace JalveVel.Edge.DataProviders
{
    /// <summary>
    /// Provider for intraday data using the thinkorswim (TOS) Rtd server (tos.rtd).
    /// Note that this doesn't do the dde, status rtd, or error rtd topics, since intraday data is pretty much all
    /// there is to it.
    /// </summary>
    public sealed class IntradayTOSDataProvider : IntradayPriceDataProvider
    {
        public const string GlobalName = "TOS";

        private bool initialized = false;

        // isInstalled is cached for the process lifetime: TOS registration does not change while JalveVel runs, and TosRtdService.IsTosRTDAvailable
        // may be a slow call.
        private static bool isInstalledSet = false;
        /// <summary>
        /// These statics are not synchronized, so a first read on two threads at once may probe and
        /// log twice.
        /// </summary>
        private static bool isInstalled = false;

        #region Constructors

        public IntradayTOSDataProvider()
        {
            Name = GlobalName;
            Description = "Gets intraday Price data from ThinkOrSwim (TOS) RTD server";
            // The singleton service keeps this instance reachable through the handler until
            // Dispose runs.
            TosRtdService.Instance.DataUpdated += TosRtdServiceDataUpdated;
        }

        private void TosRtdServiceDataUpdated(object sender, EventArgs e)
        {
            this.raiseDataUpdated(e);
        }
        #endregion

        #region Initialization/Disposal

        public override void Initialize()
        {
            if (!initialized)
            {
                base.Initialize();
                initialized = true;
            }
        }

        public override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Unsubscribes whether or not disposing is true, so a finalizer path also detaches.
            TosRtdService.Instance.DataUpdated -= TosRtdServiceDataUpdated;
            if (disposing)
            {
                initialized = false;
            }
        }

        #endregion

        /// <summary>
        /// Indicates if this provider is available. In this case, it is always considered to be available.
        /// </summary>
        /// <returns></returns>
        public override bool IsAvailable()
        {
            // Returns true even when tos.rtd is not registered; the data methods check IsInstalled
            // and return null or NaN instead.
            return true;
        }

        /// <summary>
        /// Indicates whether the provider settings are configurable. In this case, they are not.
        /// </summary>
        /// <returns></returns>
        public override bool IsConfigurable()
        {
            return false;
        }

        /// <summary>
        /// Indicates whether the provider is selectable for a symbol. It is always selectable.
        /// </summary>
        /// <returns></returns>
        public override bool IsSelectable()
        {
            return true;
        }

        /// <summary>
        /// Indicates whether the provider has symbol restrictions. In this case, it has no restrictions.
        /// </summary>
        /// <returns></returns>
        public override bool IsRestricted()
        {
            return false;
        }

        /// <summary>
        /// Checks if TOS is available. The result is cached for the process lifetime (registration does not change while JalveVel runs); on a cache miss the probe goes through
        /// TosRtdService.IsTosRTDAvailable.
        /// </summary>
        public static bool IsInstalled
        {
            get
            {
                if (!isInstalledSet)
                {
                    isInstalled = TosRtdService.Instance.IsTosRTDAvailable;
                    isInstalledSet = true;
                    if (isInstalled)
                    {
                        Log.Information("IntradayTOSDataProvider: tos.rtd is registered - TOS intraday available");
                    }
                    else
                    {
                        Log.Information("IntradayTOSDataProvider: tos.rtd is NOT registered (ThinkOrSwim not installed, or its RTD server never registered) - TOS intraday unavailable this session, and TosRtdService is never contacted");
                    }
                }
                return isInstalled;
            }
        }

        /// <summary>
        /// Gets the data for a specified symbol and data name. Not all symbols will necessarily be supported by each provider.
        /// dataName should typically be one of the official TOS values. Ask for these values in UPPERCASE. Also, the global provider will by convention ask for
        /// these values in UPPERCASE.
        ///
        /// Open High Low Close Volume BidPrice AskPrice TradeSize AskSize BidExchange AskExchange LastExchange LastTime Bid Ask
        /// ClosePriceChange ClosePriceChangePercent OpenPriceChange OpenPriceChangePercent HighPriceChange HighPriceChangePercent
        /// LowPriceChange LowPriceChangePercent BidPriceChange BidPriceChangePercent AskPriceChange AskPriceChangePercent
        /// PointPriceChange PointPriceChangePercent fgLast fgLastColor fgLastTimeColor BackgroundColor fgHigh fgHighColor
        /// fgLow fgLowColor fgAsk fgAskColor fgBid fgBidColor fgVolume fgVolumeColor fgLastHasPriceColor fgLastHasTimeColor
        /// fgAskHasPriceColor fgAskHasSizeColor fgBidHasPriceColor fgBidHasSizeColor StochHourSlow StochHourSlowStochSlow
        /// StochMinSlow StochMinSlowStochSlow
        ///
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="dataName"></param>
        /// <returns></returns>
        public override object GetData(string symbol, string dataName)
        {
            object retval = null;

            if (IsInstalled)
            {
                // The match is case-sensitive, so only "CLOSE" is mapped to the RTD topic "LAST";
                // "Close" is passed through unchanged.
                if (dataName == "CLOSE")
                {
                    dataName = "LAST";
                }

                retval = TosRtdService.Instance.GetData(symbol, dataName);
            }

            return retval;
        }

        /// <summary>
        /// Gets data as a double value for the specified symbol and data name. Not all symbols will necessarily be supported by each provider.
        /// dataName should typically be one of the official TOS values. Ask for these values in UPPERCASE. Also, the global provider will by convention ask for
        /// these values in UPPERCASE.
        ///
        /// Open High Low Close Volume BidPrice AskPrice TradeSize AskSize BidExchange AskExchange LastExchange LastTime Bid Ask
        /// ClosePriceChange ClosePriceChangePercent OpenPriceChange OpenPriceChangePercent HighPriceChange HighPriceChangePercent
        /// LowPriceChange LowPriceChangePercent BidPriceChange BidPriceChangePercent AskPriceChange AskPriceChangePercent
        /// PointPriceChange PointPriceChangePercent fgLast fgLastColor fgLastTimeColor BackgroundColor fgHigh fgHighColor
        /// fgLow fgLowColor fgAsk fgAskColor fgBid fgBidColor fgVolume fgVolumeColor fgLastHasPriceColor fgLastHasTimeColor
        /// fgAskHasPriceColor fgAskHasSizeColor fgBidHasPriceColor fgBidHasSizeColor StochHourSlow StochHourSlowStochSlow
        /// StochMinSlow StochMinSlowStochSlow
        ///
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="dataName"></param>
        /// <returns></returns>
        public override double GetDoubleData(string symbol, string dataName)
        {
            double retval = Double.NaN;
            object o = GetData(symbol, dataName);
            // Only an exact double is accepted; boxed integers, strings or DateTimes give NaN.
            if (o != null && o.GetType() == typeof(double))
            {
                retval = (double)o;
            }

            return retval;
        }

        /// <summary>
        /// Gets data as an object value (boxed) for the specified symbol and data name. Not all symbols will necessarily be supported by each provider.
        /// dataName should typically be one of the official TOS values. Ask for these values in UPPERCASE. Also, the global provider will by convention ask for
        /// these values in UPPERCASE.
        ///
        /// Open High Low Close Volume BidPrice AskPrice TradeSize AskSize BidExchange AskExchange LastExchange LastTime Bid Ask
        /// ClosePriceChange ClosePriceChangePercent OpenPriceChange OpenPriceChangePercent HighPriceChange HighPriceChangePercent
        /// LowPriceChange LowPriceChangePercent BidPriceChange BidPriceChangePercent AskPriceChange AskPriceChangePercent
        /// PointPriceChange PointPriceChangePercent fgLast fgLastColor fgLastTimeColor BackgroundColor fgHigh fgHighColor
        /// fgLow fgLowColor fgAsk fgAskColor fgBid fgBidColor fgVolume fgVolumeColor fgLastHasPriceColor fgLastHasTimeColor
        /// fgAskHasPriceColor fgAskHasSizeColor fgBidHasPriceColor fgBidHasSizeColor StochHourSlow StochHourSlowStochSlow
        /// StochMinSlow StochMinSlowStochSlow
        ///
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="dataName"></param>
        /// <returns></returns>
        public override async Task<object> GetDataAsync(string symbol, string dataName)
        {
            object retval = null;
            if (IsInstalled)
            {
                if (dataName == "CLOSE")
                {
                    dataName = "LAST";
                }


                // The result is returned directly, with no handling of errors from the service
                // call.
                return await TosRtdService.Instance.GetDataAsync(symbol, dataName);
            }
            return retval;
        }

        /// <summary>
        /// Gets data as a double value for the specified symbol and data name. Not all symbols will necessarily be supported by each provider.
        /// dataName should typically be one of the official TOS values. Ask for these values in UPPERCASE. Also, the global provider will by convention ask for
        /// these values in UPPERCASE.
        ///
        /// Open High Low Close Volume BidPrice AskPrice TradeSize AskSize BidExchange AskExchange LastExchange LastTime Bid Ask
        /// ClosePriceChange ClosePriceChangePercent OpenPriceChange OpenPriceChangePercent HighPriceChange HighPriceChangePercent
        /// LowPriceChange LowPriceChangePercent BidPriceChange BidPriceChangePercent AskPriceChange AskPriceChangePercent
        /// PointPriceChange PointPriceChangePercent fgLast fgLastColor fgLastTimeColor BackgroundColor fgHigh fgHighColor
        /// fgLow fgLowColor fgAsk fgAskColor fgBid fgBidColor fgVolume fgVolumeColor fgLastHasPriceColor fgLastHasTimeColor
        /// fgAskHasPriceColor fgAskHasSizeColor fgBidHasPriceColor fgBidHasSizeColor StochHourSlow StochHourSlowStochSlow
        /// StochMinSlow StochMinSlowStochSlow
        ///
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="dataName"></param>
        /// <returns></returns>
        public override async Task<double> GetDoubleDataAsync(string symbol, string dataName)
        {
            double retval = double.NaN;
            object result = await GetDataAsync(symbol, dataName);
            if (result != null && result.GetType() == typeof(double))
            {
                retval = (double)result;
            }

            return retval;
        }

        /// <summary>
        /// Returns intraday bar data for the symbol. Not all symbols are supported by all data providers, although TOS is generally pretty good. Also, the data rate is throttled by most
        /// services, so it's best to ask for all you need at once, rather than repeated GetData calls for each quote. Setting the enableIntraday toggle on the Itick component necessarily set the
        /// data to be endOfDay.
        /// </summary>
        /// <param name="symbol"></param>
        /// <returns>A Bar with high, low, open, close, and volume values, otherwise null. NaN values signify missing/unsupported values.</returns>
        public override Bar GetBar(string symbol)
        {
            Bar retval = null;
            double close = GetDoubleData(symbol, "LAST");
            // LAST is the gate: without it no bar is built and null is returned.
            if (!double.IsNaN(close))
            {
                double open = GetDoubleData(symbol, "OPEN");
                // Zero or NaN for open, high or low falls back to the last price. Example: LAST 50
                // with HIGH 0 gives high 50.
                open = (!double.IsNaN(open) && open != 0.0) ? open : close;
                double high = GetDoubleData(symbol, "HIGH");
                high = !double.IsNaN(high) && high != 0.0 ? high : close;
                double low = GetDoubleData(symbol, "LOW");
                low = !double.IsNaN(low) && low != 0.0 ? low : close;
                double volume = GetDoubleData(symbol, "VOLUME");
                volume = !double.IsNaN(volume) ? volume : 0.0;
                // The bar is stamped with the local time of this call, not a time reported by TOS.
                retval = new Bar(DateTime.Now, open, high, low, close, volume);
            }
            return retval;
        }
    }
}

/*
 * Supplies an intraday provider named FMP that reports itself available but neither selectable nor
 * configurable, and whose data accessors all throw NotSupportedException. Initialize and Dispose
 * only toggle a guard flag around the base calls.
 */
using System;
using System.Threading.Tasks;

namespace JalveVel.Edge.DataProviders
{
    /// <summary>
    /// Provider for intraday data using the 3rd party Financial Modelling Prep service. This is roughly 30 seconds delayed for many subscriptions.
    /// Given that this isn't sufficiently real-time, I'm not certain we'll use it. See also AlphaVantageOnlinePriceDataProvider
    /// </summary>
    public sealed class IntradayFMPDataProvider : IntradayPriceDataProvider
    {
        /// <summary>
        /// The provider registry drops any deserialized instance of this type and does not list it
        /// among all providers, so this name is not normally reached through configuration.
        /// </summary>
        public const string GlobalName = "FMP";

        /// <summary>
        /// Set by Initialize and cleared by Dispose(true), so base.Initialize runs once per
        /// initialize/dispose cycle.
        /// </summary>
        private bool initialized = false;
        public string APIKey { get; set; }

        public IntradayFMPDataProvider()
        {
            Name = GlobalName;
            Description = "Gets intraday Price data from Financial Modeling Prep (FMP) server";
        }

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

            if (disposing)
            {
                initialized = false;
            }
        }

        public override bool IsAvailable()
        {
            return true;
        }

        public override bool IsConfigurable()
        {
            return false;
        }

        /// <summary>
        /// Returning false keeps this provider out of GetSelectableProviders, so a lookup by global
        /// name never returns it; NotSelectableMessage supplies the text to show instead.
        /// </summary>
        public override bool IsSelectable()
        {
            return false;
        }

        public override string NotSelectableMessage
        {
            get { return "The Financial Modeling Prep (FMP) intraday data provider is not yet available but is under development and will be ready soon. Watch this space!"; }
        }


        public override bool IsRestricted()
        {
            return false;
        }

        /// <summary>
        /// The TOS provider returns null or NaN for missing data, but these accessors throw, so a
        /// caller holding this provider gets an exception rather than a missing value.
        /// </summary>
        public override object GetData(string symbol, string dataName)
        {
            throw new NotSupportedException("FMP intraday data is not available.");
        }

        public override double GetDoubleData(string symbol, string dataName)
        {
            throw new NotSupportedException("FMP intraday data is not available.");
        }

        /// <summary>
        /// The method is not async, so the exception is thrown at call time instead of being stored
        /// in a returned task.
        /// </summary>
        public override Task<object> GetDataAsync(string symbol, string dataName)
        {
            throw new NotSupportedException("FMP intraday data is not available.");
        }

        public override Task<double> GetDoubleDataAsync(string symbol, string dataName)
        {
            throw new NotSupportedException("FMP intraday data is not available.");
        }

        public override Bar GetBar(string symbol)
        {
            throw new NotSupportedException("FMP intraday data is not available.");
        }
    }
}

using JalveVel.Core;
using JalveVel.Properties;
using JalveVel.RTD;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace JalveVel.Edge.DataProviders
{
    // Facade around the intraday data provider settings.
    // Adapted of DataProvider in Edge.
    // Uses the global intraday data provider settings to resolve the providers that fetch data.
    public sealed class IntradayDataProviders : IDisposable
    {
        public event EventHandler<EventArgs> DataUpdated;

        /// <summary>
        /// Used to resend the dataupdated event from our service. We do this because the instance of the service may
        /// change over time and this is the way we can resend.
        /// </summary>
        /// <param name="e"></param>
        public void RaiseDataUpdated(EventArgs e)
        {
            // Raised with this holder as the sender, so subscribers keep working when the default
            // provider behind it is replaced.
            DataUpdated?.Invoke(this, e);
        }

        private IntradayPriceDataProvider defaultProvider = null;
        private bool enableIntraday;
        /// <summary>
        /// Gets/sets the enableIntraday property. This property controls
        /// whether this service returns live intraday data or the last known
        /// close (endofday datatype)
        /// </summary>

        // Logged only on the first assignment and on later changes - the toggle is re-applied on every settings save, but may hold the same value.
        private bool enableIntradayLogged = false;
        public bool EnableIntraday
        {
            get { return enableIntraday; }
            set
            {
                // Captured before assignment so the transition check below can see the previous
                // value.
                bool oldValue = enableIntraday;
                bool firstAssignment = !enableIntradayLogged;
                enableIntraday = value;
                if (firstAssignment || oldValue != value)
                {
                    enableIntradayLogged = true;
                    Log.Information("IntradayDataProviders: EnableIntraday = {Enabled} (provider: {Provider})", value, describeDefaultProvider());
                }

                // If the caller is disabling intraday data, tell the TOS service to stop if it
                // is running, and let live-data consumers (tearoffs) renegotiate without the RTD topics.
                if (oldValue && !value)
                {
                    Log.Debug("IntradayDataProviders: EnableIntraday true->false — stopping RTD, notifying live consumers");
                    TosRtdService.Instance.StopServer();
                    RaiseDataUpdated(EventArgs.Empty);
                }
            }
        }

        private List<ConfigurationDefinition> configuredProviders = null;
        private bool disposedValue;

        // For serialization of the IntradayPriceDataProvidersSettings
        private static System.Type[] extraTypes
        {
            get
            {
                // Every concrete provider type that can appear in the saved XML must be listed
                // here, or XmlSerializer cannot read or write it.
                return new Type[] { typeof(IntradayTOSDataProvider), typeof(IntradayFMPDataProvider) };
            }
        }


        /// <summary>
        /// Created during static initialization, so the settings are read the first time the type
        /// is used.
        /// </summary>
        private static readonly IntradayDataProviders singleton = new IntradayDataProviders();

        #region Constructors/instance accessor

        private IntradayDataProviders()
        {
            LoadFromConfiguration();
        }

        /// <summary>
        /// (Re)load the i-tick provider configuration from the IntradayDataProviders settings.
        /// </summary>
        public void LoadFromConfiguration()
        {
            configuredProviders = loadConfiguredProviders();
        }

        private static List<ConfigurationDefinition> loadConfiguredProviders()
        {
            // Starts empty, so missing or unreadable XML still yields a list that is filled with
            // the defaults below.
            List<ConfigurationDefinition> configuredProviders = new List<ConfigurationDefinition>();

            string configXml = IntradayDataProviderSettings.Default.IntradayDataProvidersXML;
            if (!String.IsNullOrEmpty(configXml))
            {
                using (StringReader sreader = new StringReader(configXml))
                {
                    XmlSerializer ser = new XmlSerializer(typeof(List<ConfigurationDefinition>), IntradayDataProviders.extraTypes);
                    try
                    {
                        List<ConfigurationDefinition> cfg = ser.Deserialize(sreader) as List<ConfigurationDefinition>;
                        if (cfg != null)
                        {
                            configuredProviders = cfg;
                        }
                    }
                    catch (Exception e)
                    {
                        // Bad XML is logged only at Debug level and falls back to the built-in
                        // provider list.
                        Log.Debug(e, "Error loading configurations");
                    }
                }
            }

            // Remove FMP if it's present which it won't be after an initial installation,
            // add unknown ones and return
            configuredProviders.RemoveAll((d) =>
            {
                if (d is IntradayFMPDataProvider)
                {
                    return true;
                }
                return false;
            });
            // Modifies the list in place, so its return value is not needed here.
            AddNewProviders(configuredProviders);
            return configuredProviders;
        }

        public static IntradayDataProviders Instance
        {
            get { return singleton; }
        }
        #endregion

        /// <summary>
        /// Gets/sets the current default intraday data provider
        /// </summary>
        public IntradayPriceDataProvider DefaultProvider
        {
            get
            {
                if (defaultProvider == null)
                {
                    // Goes through the setter so the event subscription is attached. If no
                    // provider is found the setter ignores null, and the search runs again on the
                    // next read.
                    DefaultProvider = findDefaultProvider();
                }
                return defaultProvider;
            }
            set
            {
                // Null is ignored, so the current default and its subscription stay in place.
                if (value != null)
                {
                    if (defaultProvider != null)
                    {
                        // Unsubscribed first so replacing the default does not leave the old
                        // provider forwarding events.
                        defaultProvider.DataUpdated -= DefaultProviderDataUpdated;
                    }

                    defaultProvider = value;

                    defaultProvider.DataUpdated += DefaultProviderDataUpdated;
                }
            }
        }

        /// <summary>
        /// One-line summary of the current default provider for the EnableIntraday log line.
        /// </summary>
        private string describeDefaultProvider()
        {
            // Reads the field rather than the property, so logging never starts the provider
            // search.
            IntradayPriceDataProvider provider = defaultProvider;
            return provider != null ? provider.GetType().Name : "not yet resolved";
        }

        /// <summary>
        /// Connects our service with a provider so we can resend the datupdated event
        /// We need the provider. This way we can reconnect with a new provider whenthe user switches providers
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DefaultProviderDataUpdated(object sender, EventArgs e)
        {
            this.RaiseDataUpdated(e);
        }

        /// <summary>
        /// Finds the intraday provider marked as default. If there isn't one, the first TOS provider is used. If both
        /// fail, null is returned.
        /// </summary>
        /// <returns></returns>
        private IntradayPriceDataProvider findDefaultProvider()
        {
            IntradayPriceDataProvider retval = null;
            List<ConfigurationDefinition> configuredProviders = GetConfiguredProviders();
            if (configuredProviders != null)
            {
                foreach (ConfigurationDefinition definition in configuredProviders)
                {
                    // The first entry marked default wins. If it is not an intraday provider the
                    // cast gives null and the TOS search below runs instead.
                    if (definition.IsDefault)
                    {
                        retval = definition as IntradayPriceDataProvider;
                        break;
                    }
                }

                // If we havent found one, look for a TOS one.
                if (retval == null)
                {
                    foreach (ConfigurationDefinition definition in configuredProviders)
                    {
                        // An exact type match, so subclasses of the TOS provider are not picked.
                        if (definition.GetType() == typeof(IntradayTOSDataProvider))
                        {
                            retval = definition as IntradayPriceDataProvider;
                            break;
                        }
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Call this to get the list of known providers. This is useful for presenting the user with the list to select from.
        /// Note: These aren't necessarily available.
        /// FMP isn't available yet! 13 Oct 2021
        /// </summary>
        /// <returns></returns>
        public static List<ConfigurationDefinition> GetAllProviders()
        {
            // Returns new instances on every call; each TOS instance subscribes to TosRtdService
            // in its constructor.
            return new List<ConfigurationDefinition>()
            {
                new IntradayTOSDataProvider()
            };
        }

        /// <summary>
        /// Gets the configured i-tick providers.
        /// </summary>
        public List<ConfigurationDefinition> GetConfiguredProviders()
        {
            return configuredProviders;
        }

        /// <summary>
        /// Adds any providers that aren't serialized already into the configXml. This can happen if new providers were added after initial install.
        /// Returns the updated providers
        /// </summary>
        /// <param name="configuredProviders"></param>
        /// <returns></returns>
        private static List<ConfigurationDefinition> AddNewProviders(List<ConfigurationDefinition> configuredProviders)
        {
            List<ConfigurationDefinition> allProviders = GetAllProviders();
            HashSet<Type> types = new HashSet<Type>();
            foreach (ConfigurationDefinition definition in configuredProviders)
            {
                types.Add(definition.GetType());
            }

            // Test implementations are not surfaced in production deployments.
            foreach (ConfigurationDefinition definition in allProviders)
            {
                if (!types.Contains(definition.GetType()))
                {
                    IntradayPriceDataProvider p = definition as IntradayPriceDataProvider;
                    // Assumes every entry in GetAllProviders is an IntradayPriceDataProvider; any
                    // other type would make p null here and throw.
                    if (p.IsAvailable() && !p.IsTest)
                    {
                        configuredProviders.Add(definition);
                    }
                }
            }

            return configuredProviders;
        }

        /// <summary>
        /// Returns the i-tick providers that are available for this environment.
        /// </summary>
        /// <returns></returns>
        public static List<IntradayPriceDataProvider> GetAvailableProviders()
        {
            // Entries that are not IntradayPriceDataProvider are skipped quietly.
            List<ConfigurationDefinition> allDefinitions = Instance.GetConfiguredProviders();
            List<IntradayPriceDataProvider> retval = new List<IntradayPriceDataProvider>();
            foreach (ConfigurationDefinition definition in allDefinitions)
            {
                IntradayPriceDataProvider dataProvider = definition as IntradayPriceDataProvider;
                if (dataProvider != null)
                {
                    if (dataProvider.IsAvailable())
                    {
                        retval.Add(dataProvider);
                    }
                }
            }
            return retval;
        }


        /// <summary>
        /// Returns the i-ticj providers that are available and selectable
        /// </summary>
        /// <returns></returns>
        public static List<IntradayPriceDataProvider> GetSelectableProviders()
        {
            List<IntradayPriceDataProvider> availableProviders = GetAvailableProviders();
            List<IntradayPriceDataProvider> retval = new List<IntradayPriceDataProvider>();
            foreach (IntradayPriceDataProvider dp in availableProviders)
            {
                if (dp != null)
                {
                    if (dp.IsSelectable())
                    {
                        retval.Add(dp);
                    }
                }
            }

            return retval;
        }


        /// <summary>
        /// Call this to set the i-tick providers state. This can be readily serialized!
        /// </summary>
        /// <param name="definitions"></param>
        public void SaveProviders(List<ConfigurationDefinition> definitions)
        {
            saveProviders(definitions);
            LoadFromConfiguration();
        }

        private static void saveProviders(List<ConfigurationDefinition> definitions)
        {
            string configXml = string.Empty;
            using (StringWriter swriter = new StringWriter())
            {
                XmlSerializer ser = new XmlSerializer(typeof(List<ConfigurationDefinition>), IntradayDataProviders.extraTypes);
                ser.Serialize(swriter, definitions);
                configXml = swriter.ToString();
            }
            IntradayDataProviderSettings.Default.IntradayDataProvidersXML = configXml;
            IntradayDataProviderSettings.Default.Save();
        }

        /// <summary>
        /// Retrieves the i-tick provider that is identified by the providerName string. providerName can be  the global name.
        /// </summary>
        /// <param name="providerName"></param>
        /// <returns></returns>
        public static IntradayPriceDataProvider GetDataProviderByGlobalName(string providerName)
        {
            List<IntradayPriceDataProvider> dataProviders = IntradayDataProviders.GetSelectableProviders();
            IntradayPriceDataProvider retval = null;
            foreach (IntradayPriceDataProvider dp in dataProviders)
            {
                // Matches the provider Name without regard to case; only available, selectable
                // providers are searched.
                if (String.Compare(dp.Name, providerName, true) == 0)
                {
                    retval = dp;
                    break;
                }
            }
            return retval;
        }

        /// <summary>
        /// Given an XML string, which was created by using GetConfigXmlFromProvider, this method finds the which kind of provider is serialized and deserializes it.
        /// </summary>
        /// <param name="configXml"></param>
        /// <returns></returns>
        public static IntradayPriceDataProvider GetDataProviderFromConfigXml(string configXml)
        {
            if (string.IsNullOrEmpty(configXml))
            {
                return null;
            }

            IntradayPriceDataProvider dataProvider = null;
            try
            {
                // Takes the first descendant element. First throws when there is none, and that
                // case is caught below and returns null.
                XElement xelement = XElement.Parse(configXml).Descendants().First();
                if (xelement != null)
                {
                    // A "UsingGlobalConfig" element means the global provider is used, so null is
                    // returned instead of a provider.
                    if (String.Compare(xelement.Name.ToString(), "UsingGlobalConfig", true) != 0)
                    {
                        dataProvider = xelement.FromXElement<IntradayPriceDataProvider>(IntradayDataProviders.extraTypes);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Debug(e, "Unable to deserialize data provider from XML");
            }

            return dataProvider;
        }

        /// <summary>
        /// Serializes the the provider into a string representation. Deserialize by calling GetDataProviderFromConfigXml
        /// </summary>
        /// <param name="definition"></param>
        /// <returns></returns>
        public static string GetConfigXmlFromProvider(ConfigurationDefinition definition)
        {
            string configXml = string.Empty;

            using (StringWriter swriter = new StringWriter())
            {
                XElement xelement = definition.ToXElement<ConfigurationDefinition>(IntradayDataProviders.extraTypes);
                configXml = xelement.ToString();
            }
            return configXml;
        }

        /// <summary>
        /// Returns true if the provider is a global ExcelSymbolLookupPriceDataProvider
        /// Note that the provider doesn't also have to be in our configured list of ItickSymbolLookupProviders!
        /// </summary>
        /// <param name="provider"></param>
        /// <returns></returns>
        public static bool IsGlobalProvider(PriceDataProvider provider)
        {
            bool retval = true;
            if (provider is ExcelSymbolLookupPriceDataProvider)
            {
                List<IntradayPriceDataProvider> providers = GetSelectableProviders();
                bool found = false;
                foreach (IntradayPriceDataProvider dp in providers)
                {
                    if (provider.Equals(dp))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)  // this ExcelSymbolLookupPriceDataProvider didn't match a configured ItickSymbolLookupProvider
                {
                    retval = false;
                }
            }
            return retval;
        }

        #region IDisposable Support
        /// <summary>
        /// Only records disposal; nothing is released, and the singleton keeps its event
        /// subscriptions.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        /// <summary>
        /// Code added to correctly implement the disposable pattern.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}

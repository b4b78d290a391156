/*
 * Keeps one process-wide list of configured price data providers, read from the saved settings XML
 * when the singleton is first built. The saved list is deserialized with the known provider types,
 * put into a fixed name order, and topped up with any available, non-test provider type it lacks.
 * Lookups filter that same list: available providers, then the selectable ones among them, then a
 * case-insensitive name match after alias resolution. Saving serializes the given definitions,
 * writes them to settings and reloads, so the live list is always rebuilt from what was saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using JalveVel.Core;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Properties;
using System.Xml.Linq;
using Serilog;

namespace JalveVel.Edge.DataProviders;

public sealed class Providers
{
    /// <summary>
    /// The constructor does the full load, so the list is populated before any caller can reach
    /// Instance.
    /// </summary>
    private Providers()
    {
        LoadFromConfiguration();
    }
        
    /// <summary>
    /// A static readonly field is initialized once, when the type is first used, so the settings
    /// are read at that point.
    /// </summary>
    private static readonly Providers singleton = new();
    public static Providers Instance
    {
        get
        {
            return singleton; 
        }
    }

    /// <summary>
    /// Replaced as a whole on each load; GetConfiguredProviders hands out this same list object,
    /// not a copy.
    /// </summary>
    private List<ConfigurationDefinition> configuredProviders;
        
    /// <summary>
    /// XmlSerializer can only read and write the polymorphic List&lt;ConfigurationDefinition&gt;
    /// for derived types named here, so a provider type left out cannot round-trip. It is the same
    /// set of types GetAllProviders constructs, and a new array is built on each access.
    /// </summary>
    private static Type[] extraTypes
    {
        get
        {
            return new[]
            {
                typeof(HGSIPriceDataProvider),
                typeof(NorgatePriceDataProvider),
                typeof(ASCIIFilesPriceDataProvider),
                typeof(YahooPriceDataProvider),
                typeof(AlpacaPriceDataProvider),
                typeof(SchwabPriceDataProvider),
                typeof(MetaStockPriceDataProvider),
                typeof(ExcelSymbolLookupPriceDataProvider),
                typeof(SnapshotPriceDataProvider),
                typeof(QuandlPremiumPriceDataProvider),
                typeof(EREODPriceDataProvider)
            };
        }
    }

    public void LoadFromConfiguration()
    {
        configuredProviders = loadConfiguredProviders();
    }

    private static List<ConfigurationDefinition> loadConfiguredProviders()
    {
        var configuredProviders = new List<ConfigurationDefinition>();
        // An empty setting skips deserialization and keeps the empty list, so every available
        // provider is added below.
        var configuredDataProviders = DataProviderSettings.Default.DataProvidersXml;
        if (!string.IsNullOrEmpty(configuredDataProviders))
        {
            using var sr = new StringReader(configuredDataProviders);
            try
            {
                var ser = new XmlSerializer(typeof(List<ConfigurationDefinition>), extraTypes);
                // "as" yields null when the XML root is not the expected list, which also leaves
                // the empty list in place.
                var defs = ser.Deserialize(sr) as List<ConfigurationDefinition>;
                if (defs != null)
                {
                    configuredProviders = defs;
                }
            }
            catch (Exception ex)
            {
                // A malformed (or legacy-format) saved provider list should not take the app
                // down: fall back to the constructed defaults below.
                Log.Warning(ex, "Providers: saved data provider configuration could not be read - using defaults");
            }
        }

        // A fixed provider order takes precedence over whatever order the
        // providers were saved in, including legacy configurations.
        var customOrder = new Dictionary<string, int>
        {
            { "JalveVel", 0 },
            { "Norgate Data", 1 },
            { "HGSI", 2 },
            { "ASCII Files", 3 },
            { "Yahoo", 4 },
            { "Alpaca", 5 },
            { "Schwab", 6 },
            { "MetaStock", 7 },
            { "Nasdaq Data Link", 8 }
        };

        // Nulls are dropped, and OrderBy is stable, so unranked names keep their saved relative
        // order after the ranked ones. Example: saved [Yahoo, Snapshot, Norgate Data] becomes
        // [Norgate Data (1), Yahoo (4), Snapshot (int.MaxValue)].
        configuredProviders = configuredProviders
            .Where(d => d != null)
            .OrderBy(d => d.Name != null && customOrder.TryGetValue(d.Name, out int order) ? order : int.MaxValue)
            .ToList();

        // The list is mutated in place. Added providers go after the sorted ones in
        // GetAllProviders order and are not re-sorted until the next load.
        AddNewProviders(configuredProviders);
        return configuredProviders;
    }

    /// <summary>
    /// The first definition flagged IsDefault wins. If none is flagged, or the flagged one is not a
    /// PriceDataProvider (so "as" gives null), the first EREOD provider is used; otherwise null.
    /// </summary>
    public PriceDataProvider GetDefaultProvider()
    {
        PriceDataProvider defaultProvider = null;
        var providers = GetConfiguredProviders();
        if (providers != null)
        {
            foreach (var def in providers)
            {
                if (def.IsDefault)
                {
                    defaultProvider = def as PriceDataProvider;
                    break;
                }
            }

            if (defaultProvider == null)
            {
                foreach (var def in providers)
                {
                    // This is an exact type comparison, so a subclass of EREODPriceDataProvider
                    // would not match.
                    if (def.GetType() == typeof(EREODPriceDataProvider))
                    {
                        defaultProvider = def as PriceDataProvider;
                        break;
                    }
                }
            }
        }

        return defaultProvider;
    }

    /// <summary>
    /// Returns the full catalog of data providers, available or not. Each provider is
    /// created independently and guarded, because a provider's constructor can throw on
    /// machines where a dependency is missing (for example the 32-bit MetaStock vendor DLL
    /// failing to load on 64-bit Windows with a BadImageFormatException). One failing
    /// provider must not take down the whole list. A provider that cannot be created is
    /// simply omitted from the catalog, and therefore unavailable on that machine.
    /// </summary>
    public static List<ConfigurationDefinition> GetAllProviders()
    {
        var providers = new List<ConfigurationDefinition>();

        tryAdd(providers, () => new EREODPriceDataProvider());
        tryAdd(providers, () => new NorgatePriceDataProvider());
        tryAdd(providers, () => new HGSIPriceDataProvider());
        tryAdd(providers, () => new YahooPriceDataProvider());
        tryAdd(providers, () => new AlpacaPriceDataProvider());
        tryAdd(providers, () => new SchwabPriceDataProvider());
        tryAdd(providers, () => new ASCIIFilesPriceDataProvider());
        tryAdd(providers, () => new QuandlPremiumPriceDataProvider());
        tryAdd(providers, () => new MetaStockPriceDataProvider());
        tryAdd(providers, () => new ExcelSymbolLookupPriceDataProvider());
        tryAdd(providers, () => new SnapshotPriceDataProvider());

        return providers;
    }

    /// <summary>
    /// Only exceptions thrown by the factory are caught, so the provider is simply left out of the
    /// list.
    /// </summary>
    private static void tryAdd(List<ConfigurationDefinition> providers, Func<ConfigurationDefinition> create)
    {
        try
        {
            providers.Add(create());
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Providers: a data provider could not be created on this machine and is unavailable");
        }
    }

    public List<ConfigurationDefinition> GetConfiguredProviders()
    {
        return configuredProviders;
    }

    /// <summary>
    /// Adds any registered provider whose type is not already configured, returning the
    /// providers to persist.
    /// </summary>
    private static List<ConfigurationDefinition> AddNewProviders(List<ConfigurationDefinition> configuredProviders)
    {
        // Fresh instances with default settings are created on each call, and those instances are
        // the ones appended.
        var allProviders = GetAllProviders();
        var types = new HashSet<Type>();
        foreach (var def in configuredProviders)
        {
            types.Add(def.GetType());
        }

        foreach (var provider in allProviders)
        {
            // Presence is decided by runtime type, so a configured provider of a type blocks
            // adding another instance of it, whatever its settings.
            if (!types.Contains(provider.GetType()))
            {
                var p = provider as PriceDataProvider;
                try
                {
                    // Unavailable or test providers are not added, but because this runs on every
                    // load they are checked again next time.
                    if (p != null && p.IsAvailable() && !p.IsTest)
                    {
                        configuredProviders.Add(provider);
                    }
                }
                catch (Exception ex)
                {
                    // Treat a provider whose availability cannot be determined as unavailable.
                    Log.Error(ex, "Providers: availability check failed for {Provider} - treated as unavailable", provider.GetType().Name);
                }
            }
        }

        return configuredProviders;
    }

    /// <summary>
    /// IsAvailable is evaluated on every call rather than cached, so the result can change between
    /// calls.
    /// </summary>
    public static List<PriceDataProvider> GetAvailableProviders()
    {
        var defs = Instance.GetConfiguredProviders();
        var availableProviders = new List<PriceDataProvider>();
        foreach (var def in defs)
        {
            var p = def as PriceDataProvider;
            if (p != null && p.IsAvailable() == true)
            {
                availableProviders.Add(p);
            }
        }
        return availableProviders;
    }

    public static List<PriceDataProvider> GetSelectableProviders()
    {
        var allAvailable = GetAvailableProviders();
        var selectable = new List<PriceDataProvider>();
        foreach (var p in allAvailable)
        {
            if (p != null && p.IsSelectable())
            {
                selectable.Add(p);
            }
        }
        return selectable;
    }

    /// <summary>
    /// Reloading rebuilds the live list from the saved XML, so the instances passed in are not
    /// kept. The reloaded list is re-sorted and topped up with new providers.
    /// </summary>
    public void SaveProviders(List<ConfigurationDefinition> definitions)
    {
        saveProviders(definitions);
        LoadFromConfiguration();
    }

    private static void saveProviders(List<ConfigurationDefinition> definitions)
    {
        var data = string.Empty;
        using (var sw = new StringWriter())
        {
            var ser = new XmlSerializer(typeof(List<ConfigurationDefinition>), extraTypes);
            ser.Serialize(sw, definitions);
            data = sw.ToString();
        }

        DataProviderSettings.Default.DataProvidersXml = data;
        DataProviderSettings.Default.Save();
    }

    /// <summary>
    /// Only selectable providers are searched, so an unavailable or non-selectable provider gives
    /// null. Example: "ndl" becomes "NASDAQ DATA LINK", which matches "Nasdaq Data Link" because
    /// the comparison ignores case.
    /// </summary>
    public static PriceDataProvider GetDataProviderByGlobalName(string providerName)
    {
        if (string.IsNullOrEmpty(providerName)) return null;

        // Resolve legacy / shorthand names to the canonical provider name
        providerName = ResolveProviderAlias(providerName);

        PriceDataProvider provider = null;
        var selectable = GetSelectableProviders();
        foreach (var p in selectable)
        {
            if (string.Compare(p.Name, providerName, true) == 0)
            {
                provider = p;
                break;
            }
        }

        return provider;
    }

    private static string ResolveProviderAlias(string providerName)
    {
        // Unknown names come back unchanged, in their original casing.
        switch (providerName.ToUpper())
        {
            case "ASCII":
                return "ASCII Files";
            case "NORGATE":
                return "Norgate Data";
            case "NASDAQ":
            case "NDL":
                return "NASDAQ DATA LINK";
            default:
                return providerName;
        }
    }

    /// <summary>
    /// Returns null for empty input, for XML whose first element is UsingGlobalConfig (which marks
    /// use of the global provider), or for anything that fails to parse.
    /// </summary>
    public static PriceDataProvider GetDataProviderFromConfigXml(string configXml)
    {
        if (string.IsNullOrEmpty(configXml)) return null;

        PriceDataProvider provider = null;
        try
        {
            // Descendants().First() takes the first element below the root and throws when there
            // is none; that exception is caught below and gives null.
            var xmlRoot = XElement.Parse(configXml).Descendants().First();
            if (xmlRoot != null && string.Compare(xmlRoot.Name.ToString(), "UsingGlobalConfig", true) != 0)
            {
                provider = xmlRoot.FromXElement<PriceDataProvider>(extraTypes);
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Unable to deserialize data provider from XML");
        }

        return provider;
    }

    public static string GetConfigXmlFromProvider(ConfigurationDefinition definition)
    {
        var definitionXml = string.Empty;
        using (new StringWriter())
        {
            definitionXml = definition.ToXElement(extraTypes).ToString();
        }

        return definitionXml;
    }

    /// <summary>
    /// Every provider except the Excel symbol lookup counts as global. That one counts only if it
    /// equals one of the selectable providers.
    /// </summary>
    public static bool IsGlobalProvider(PriceDataProvider provider)
    {
        var isGlobalProvider = true;
        if (provider is ExcelSymbolLookupPriceDataProvider)
        {
            var selectableProviders = GetSelectableProviders();
            var found = false;
            foreach (var sp in selectableProviders)
            {
                if (provider.Equals(sp))
                {
                    found = true;
                    break;
                }
            }

            if (!found) isGlobalProvider = false;
        }

        return isGlobalProvider;
    }
}

/*
 * Gives each template key one shared settings object, loaded from a single JSON file that maps
 * template keys to name-value dictionaries. Get and Set work in memory only. Save rereads the
 * whole file under a lock, replaces this template's entry and writes it back, so other templates'
 * entries survive. Read and write errors are logged and otherwise ignored, and keys at both levels
 * compare without regard to case.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Serilog;

namespace JalveVel.Core
{
    // Persists chart-template user settings as JSON under the local app data root,
    // keyed by template. Values are strings.
    public class TemplateSettings
    {
        private static readonly string FilePath = System.IO.Path.Combine(PathResolver.LocalAppDataRoot, "template-settings.json");
        private static readonly object _fileLock = new object();
        /// <summary>
        /// Holds one instance per key for the life of the process; later changes to the file are
        /// not reloaded into an existing instance.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TemplateSettings> _cache = new ConcurrentDictionary<string, TemplateSettings>();

        private readonly string _templateKey;
        private Dictionary<string, string> _values;

        private TemplateSettings(string templateKey, Dictionary<string, string> values)
        {
            _templateKey = templateKey;
            _values = values ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public static TemplateSettings ForTemplate(string templateKey)
        {
            if (string.IsNullOrWhiteSpace(templateKey)) throw new ArgumentException("templateKey is required", nameof(templateKey));

            // Shared instance per key so Get reflects a Set made this session.
            return _cache.GetOrAdd(templateKey, key =>
            {
                // The file is read only the first time a key is requested. A key absent from the
                // file gets an empty dictionary through the constructor.
                LoadAll().TryGetValue(key, out var values);
                return new TemplateSettings(key, values);
            });
        }

        public string Get(string name, string defaultValue = null)
        {
            // An empty stored value counts as missing, so Get returns defaultValue while Has still
            // reports true.
            return _values.TryGetValue(name, out var v) && !string.IsNullOrEmpty(v) ? v : defaultValue;
        }

        public void Set(string name, string value)
        {
            // Null removes the name, so the next Save drops it from the file.
            if (value == null) _values.Remove(name); else _values[name] = value;
        }

        public bool Has(string name) => _values.ContainsKey(name);

        // Persists locally.
        public void Save()
        {
            lock (_fileLock)
            {
                // Uses the unlocked loader because this method already holds _fileLock. Reading
                // first keeps other templates' entries.
                var all = LoadAllUnlocked();
                // A copy is stored so that the serialized map does not share the live dictionary.
                all[_templateKey] = new Dictionary<string, string>(_values, StringComparer.OrdinalIgnoreCase);
                try
                {
                    var dir = System.IO.Path.GetDirectoryName(FilePath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    var json = JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(FilePath, json);
                }
                catch (Exception e)
                {
                    // Errors are logged and not rethrown.
                    Log.Warning(e, "Failed to save template settings to {Path}", FilePath);
                }
            }
        }

        private static Dictionary<string, Dictionary<string, string>> LoadAll()
        {
            lock (_fileLock)
            {
                return LoadAllUnlocked();
            }
        }

        private static Dictionary<string, Dictionary<string, string>> LoadAllUnlocked()
        {
            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A missing or blank file yields an empty map; a file that fails to parse is
                // logged and also yields an empty map.
                if (!File.Exists(FilePath)) return result;
                var json = File.ReadAllText(FilePath);
                if (string.IsNullOrWhiteSpace(json)) return result;
                var parsed = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(json);
                if (parsed != null)
                {
                    foreach (var kvp in parsed)
                        result[kvp.Key] = new Dictionary<string, string>(kvp.Value, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception e)
            {
                Log.Warning(e, "Failed to load template settings from {Path}", FilePath);
            }
            return result;
        }
    }
}

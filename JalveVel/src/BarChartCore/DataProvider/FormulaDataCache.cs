/*
 * Keeps one process-wide map from cache key to FormulaData, reached through a lazily created
 * Instance. Callers store results with CacheFormulaData and read them back with
 * TryGetCachedFormulaData, which trims a hit to the replay date when replay mode is on.
 */
using System;
using System.Collections.Generic;

using JalveVel.Edge.Scripting;
using JalveVel.Edge.Scripting.DataProvider;


namespace JalveVel.BarChartCore.DataProvider
{
    internal class FormulaDataCache
    {
        private static readonly Lazy<FormulaDataCache> singleton
                        = new Lazy<FormulaDataCache>(() => { return new FormulaDataCache(); });
        public static FormulaDataCache Instance { get { return singleton.Value; } }

        Dictionary<String, FormulaData> formulaDataCache = new Dictionary<string, FormulaData>();

        /// <summary>
        /// Storing under an existing key replaces the earlier entry.
        /// </summary>
        public void CacheFormulaData(String cacheKey , FormulaData fd)
        {
            this.formulaDataCache[cacheKey] = fd;
        }

        public bool TryGetCachedFormulaData(String cacheKey, IDataManager dataManager, double[] replayModeDates, out FormulaData cachedData)
        {
            bool hit = false;

            // In replay mode the caller receives the result of CloneToDate, while the dictionary
            // keeps the entry as it was stored, so each later call trims again against the replay
            // date current at that time.
            if (this.formulaDataCache.TryGetValue(cacheKey, out cachedData))
            {
                //
                // handle replay mode by trimming the cached data
                //
                if (dataManager.IsUsingReplayMode())
                    cachedData = cachedData.CloneToDate(dataManager.ReplayModeDate, replayModeDates);

                hit = true;
            }
            else
            {
                hit = false;
            }

            return hit;
        }
    }
}

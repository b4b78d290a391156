/*
 * Bundles the inputs of a scan: selector prototypes, pre-selectors, a data manager, the event
 * collection, simulation and symbol-load date collections, runtime symbols and a force flag, all
 * as plain get/set properties. Equals decides whether two settings describe the same scan. It
 * compares only the simulation dates, the pre-selector list and the runtime symbols, so the
 * prototypes, data manager, event collection, symbol-load dates and ForceRun do not affect it.
 */
using JalveVel.Core;
using JalveVel.Edge;
using JalveVel.Edge.Scripting;
using JalveVel.Edge.Scripting.DataProvider;
using System;
using System.Collections.Generic;

namespace JalveVel.Business
{
    internal sealed class SelectorSettings
    {
        private SeriesSelector baseFilterPrototype;

        private EventDateCollection eventDateCollection;

        private SeriesSelector followUpFilterPrototype;

        private EventSelector groupFilterPrototype;

        /// <summary>
        /// Starts as an empty list, so a new instance has zero pre-selectors rather than null.
        /// </summary>
        private List<SeriesSelector> preSelectors = new List<SeriesSelector>();

        private DataManagerBase dataManager;

        private SimulationDateCollection simDates;

        private SimulationDateCollection symbolLoadDates;

        private RuntimeSymbols runtimeSymbols;

        private bool forceRun;

        internal SeriesSelector BaseFilterPrototype
        {
            get
            {
                return baseFilterPrototype;
            }
            set
            {
                this.baseFilterPrototype = value;
            }
        }

        internal EventDateCollection EventDateCollection
        {
            get
            {
                return eventDateCollection;
            }
            set
            {
                eventDateCollection = value;
            }
        }

        internal SeriesSelector FollowUpFilterPrototype
        {
            get
            {
                return followUpFilterPrototype;
            }

            set
            {
                followUpFilterPrototype = value;
            }
        }

        internal EventSelector GroupFilterPrototype
        {
            get
            {
                return groupFilterPrototype;
            }

            set
            {
                groupFilterPrototype = value;
            }
        }

        internal DataManagerBase DataManager
        {
            get { return dataManager; }
            set { dataManager = value; }
        }

        internal SimulationDateCollection SimulationDates
        {
            get
            {
                return simDates;
            }

            set
            {
                simDates = value;
            }
        }

        internal SimulationDateCollection SymbolLoadDates
        {
            get
            {
                return symbolLoadDates;
            }

            set
            {
                symbolLoadDates = value;
            }
        }

        internal List<SeriesSelector> PreSelectors
        {
            get
            {
                return preSelectors;
            }
            set
            {
                preSelectors = value;
            }
        }

        internal RuntimeSymbols RuntimeSymbols
        {
            get
            {
                return runtimeSymbols;
            }

            set
            {
                runtimeSymbols = value;
            }
        }

        internal bool ForceRun
        {
            get
            {
                return forceRun;
            }
            set
            {
                forceRun = value;
            }
        }

        /// <summary>
        /// Requires this instance's SimulationDates and RuntimeSymbols to be set, because their
        /// Equals is called on them directly. Pre-selectors must match in count and position, each
        /// compared by its own Equals, so the same selectors in a different order make the settings
        /// unequal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null)
            {
                return false;
            }

            SelectorSettings objSettings = obj as SelectorSettings;

            if (objSettings == null)
            {
                return false;
            }

            bool result = true;

            // result starts true and each later check runs only while it is still true, so the
            // first difference decides the outcome and the remaining comparisons are skipped.
            if (result && !this.SimulationDates.Equals(objSettings.SimulationDates))
            {
                result = false;
            }

            // Counts are compared first, so the indexed loop below cannot run past the end of the
            // other list.
            if (result && preSelectors.Count != objSettings.preSelectors.Count)
            {
                result = false;
            }

            if (result)
            {
                for (int i = 0; i < this.preSelectors.Count; i++)
                {
                    if (!this.preSelectors[i].Equals(objSettings.preSelectors[i]))
                    {
                        result = false;
                        break;
                    }
                }
            }

            if (result && !this.RuntimeSymbols.Equals(objSettings.RuntimeSymbols))
            {
                result = false;
            }

            return result;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}

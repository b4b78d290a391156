/*
 * Event data that collects SeriesSelector objects: handlers call AddSelector and the list is read
 * back through Selectors.
 */
using System;
using System.Collections.Generic;
using JalveVel.Edge;
using JalveVel.Edge.Scripting;

namespace JalveVel.Business
{
    class GatherSeriesSelectorsEventArgs : EventArgs
    {
         List<SeriesSelector> selectors;

        public GatherSeriesSelectorsEventArgs()
        {
            this.selectors = new List<SeriesSelector>();
        }

        public void AddSelector(SeriesSelector selector)
        {
            this.selectors.Add(selector);
        }

        /// <summary>
        /// Returns the live list, not a copy, so callers can change it directly; nulls and
        /// duplicates are kept.
        /// </summary>
        public List<SeriesSelector> Selectors
        {
            get { return this.selectors; }
        }

    }
}

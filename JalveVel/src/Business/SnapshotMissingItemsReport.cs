/*
 * Result record of what a snapshot lacks: a flag and a set for missing symbols, and a flag for
 * missing dates beside the snapshot's earliest and latest dates and the filter's from/to dates.
 * Both flags start false, and MissingSymbols starts null.
 */
using System;
using System.Collections.Generic;

namespace JalveVel.Business
{
    internal class SnapshotMissingItemsReport
    {
        public SnapshotMissingItemsReport()
        {
            IsMissingSymbols = false;
            IsMissingDates = false;
        }

        public Boolean IsMissingSymbols { get; set; }
        public HashSet<string> MissingSymbols { get; set; }
        public Boolean IsMissingDates { get; set; }
        public DateTime SnapshotEarliestDate { get; set; }
        public DateTime SnapshotLatestDate { get; set; }
        public DateTime SnapshotFilterFrom { get; set; }
        public DateTime SnapshotFilterTo { get; set; }
    }
}

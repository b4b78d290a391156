/*
 * Pairs scan settings with scan events. Merge folds another result's events into this one's and
 * ignores a result that has no events.
 */
using JalveVel.Edge;

namespace JalveVel.Business
{
    internal class ScanInfo
    {
        public SelectorSettings Settings { get; set; }

        public EventDateCollection Events { get; set; }

        /// <summary>
        /// This instance's Events must be non-null whenever the other result has events.
        /// </summary>
        public void Merge(ScanInfo scanInfo)
        {
            if (scanInfo.Events == null)
            {
                return;
            }

            this.Events.Merge(scanInfo.Events);
        }
    }
}

/*
 * Event data that hands one ScanInfo, set at construction, to handlers.
 */
using System;

namespace JalveVel.Business
{
    sealed class EventsChangedEventArgs : EventArgs
    {
        internal ScanInfo ScanInfo;

        internal EventsChangedEventArgs(ScanInfo scanInfo)
        {
            this.ScanInfo = scanInfo;
        }
    }
}

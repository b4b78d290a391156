/*
 * Event data whose DataManager starts null and can be set by any handler that receives the same
 * instance.
 */
using System;
using JalveVel.Edge.Scripting.DataProvider;

namespace JalveVel.Business
{
    sealed class GatherDataManagerEventArgs : EventArgs
    {
        DataManagerBase dataManager;

        public GatherDataManagerEventArgs()
        {
        }

        public DataManagerBase DataManager
        {
            get { return this.dataManager; }
            set { this.dataManager = value; }
        }

    }
}

/*
 * Event arguments carrying a single filename, set once by the internal constructor and exposed as
 * a public field.
 */
using System;

namespace JalveVel.Business
{
    internal sealed class SelectorDirectoryUpdatedEventArgs : System.EventArgs
    {
        public String updatedFilename;

        internal SelectorDirectoryUpdatedEventArgs(String updatedFilename)
        {
            this.updatedFilename = updatedFilename;
        }
    }
}

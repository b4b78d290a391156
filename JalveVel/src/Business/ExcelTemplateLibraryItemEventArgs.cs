/*
 * Event payload that hands one Excel template library item to its handlers.
 */
using System;

namespace JalveVel.Business
{
    internal class ExcelTemplateLibraryItemEventArgs : EventArgs
    {
        public ExcelTemplateLibraryItem LibraryItem { get; set; }
    }
}

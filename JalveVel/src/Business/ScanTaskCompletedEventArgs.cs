/*
 * Completion arguments for a scan. Only the normal constructor creates a ScanInfo holding the
 * events and settings. The exception and parameterless constructors leave ScanInfo null, and no
 * constructor sets FinalStage or either scripted event collection.
 */
using JalveVel.Edge;
using System;

namespace JalveVel.Business
{
    internal sealed class ScanTaskCompletedEventArgs : TaskCompletedEventArgs
    {
        internal ScanInfo ScanInfo;
        internal bool FinalStage;
        internal EventDateCollection ScriptedEntryEvents;
        internal EventDateCollection ScriptedExitEvents;

        internal ScanTaskCompletedEventArgs(double duration, bool canceled, EventDateCollection events, SelectorSettings settings) : base(duration, canceled)
        {
            ScanInfo = new ScanInfo();

            this.ScanInfo.Events = events;
            this.ScanInfo.Settings = settings;
        }

        internal ScanTaskCompletedEventArgs(Exception unhandledException) : base(unhandledException)
        {
        }

        internal ScanTaskCompletedEventArgs()
        {
        }
    }
}

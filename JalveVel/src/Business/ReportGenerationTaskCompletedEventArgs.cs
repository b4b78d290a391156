/*
 * Completion arguments for report generation. The normal constructor records duration,
 * cancellation and the report file, while the exception constructor leaves ReportFilename null.
 */
using System;
using JalveVel.Edge.Scripting.DataProvider;

namespace JalveVel.Business
{
    internal sealed class ReportGenerationTaskCompletedEventArgs : TaskCompletedEventArgs
    {
        internal String ReportFilename;

        internal ReportGenerationTaskCompletedEventArgs(double duration, bool canceled, string reportFilename) : base(duration, canceled)
        {
            ReportFilename = reportFilename;
        }

        internal ReportGenerationTaskCompletedEventArgs(Exception unhandledException) : base(unhandledException)
        {
        }
    }
}

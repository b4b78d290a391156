/*
 * A single method that runs a supplied scan filter delegate.
 */
using JalveVel.Edge;

namespace JalveVel.Business
{
    interface IRunFilter
    {
        void RunFilter(ScanFilterDelegate filter);
    }
}

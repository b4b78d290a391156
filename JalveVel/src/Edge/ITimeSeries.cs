/*
 * A named time series whose dates are exposed as a list.
 */
using System;
using System.Collections.Generic;

namespace JalveVel.Edge
{
    public interface ITimeSeries
    {
        List<DateTime> Date { get; }
        String Name { get; }
    }
}

/*
 * One post-simulation step with a display name that runs against a context and returns a step
 * result.
 */
using JalveVel.Edge;
using System;

namespace JalveVel.Reports.PostSimulation
{
    internal interface IPostSimulationStep
    {
        String DisplayName { get; }
        PostSimulationStepResult Execute(PostSimulationContext context);
    }
}

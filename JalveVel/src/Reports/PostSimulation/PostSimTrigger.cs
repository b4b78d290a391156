/*
 * When a post-simulation step runs: automatically, on prompt, or manually.
 */
using JalveVel.Edge;

namespace JalveVel.Reports.PostSimulation
{
    public enum PostSimTrigger
    {
        Automatic, Prompt, Manual
    }

    
}

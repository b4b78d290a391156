/*
 * Wraps a single flag, set once at construction and exposed read-only through LastBar.
 */
using JalveVel.Edge;
using JalveVel.Edge.Scripting;

namespace JalveVel.Business
{
    sealed class FollowUpContext
    {
        bool lastBar;

        internal FollowUpContext(bool lastBar)
        {
            this.lastBar = lastBar;
        }

        internal bool LastBar
        {
            get { return lastBar; }
        }

    }
}

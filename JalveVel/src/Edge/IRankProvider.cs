using JalveVel.Edge.Scripting.DataProvider;

namespace JalveVel.Edge
{
}

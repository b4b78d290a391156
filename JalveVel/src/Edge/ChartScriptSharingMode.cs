using JalveVel.Edge.Scripting.DataProvider;
using System.ComponentModel.Design;

namespace JalveVel.Edge
{
}

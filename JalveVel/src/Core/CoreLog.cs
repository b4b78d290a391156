using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Reflection.Emit;


namespace JalveVel.Core
{
    using Serilog;

}

using Serilog;

namespace JalveVel.Core
{
}

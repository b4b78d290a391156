using Serilog;
using Serilog.Events;
using System.ComponentModel.Design.Serialization;
using System.Xml.Serialization;


namespace JalveVel.Core
{
}

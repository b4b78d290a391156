using System.ComponentModel.Design.Serialization;

namespace JalveVel.Core
{
}

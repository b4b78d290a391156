using JalveVel.OptionsModel.Internal;
using JalveVel.OptionsModel;

namespace JalveVel.OptionsModel
{
}

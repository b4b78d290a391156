using JalveVel.OptionsModel.Internal;


namespace JalveVel.OptionsModel
{
}

namespace JalveVel.OptionsModel.Internal
{
}

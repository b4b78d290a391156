namespace JalveVel.OptionsModel
{
}

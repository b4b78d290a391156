/*
 * Option kinds: call, put, underlying, or none.
 */
namespace JalveVel.OptionsModel
{
    public enum OptionType
    {
        Call, Put, Underlying, None
    }
}

using System.Reflection;

namespace JalveVel.Reports
{
    // IMPORTANT - add the [Reflection.Obfuscation] attribute is to control the deobfucator if applicable.
    // Also the Xml serializer class WorkSpaceSerializer expects to be able to reference these by name.
    // do not change names or values without also updating deobfucator.

    [Obfuscation(Exclude = true)]
    public enum TradeBar
    {
        /// <summary>
        /// ThisBarClose is zero, so it is the default trade bar.
        /// </summary>
        ThisBarClose, NextBarOpen, NextBarConditional
    }
}

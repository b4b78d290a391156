/*
 * Declares a message kind enum whose only member is Informational.
 */
namespace EdgeCommon
{
    public enum MessageType { Informational }
}

namespace EdgeGui.Journaling
{
}

/*
 * Four event purposes, one for each mix of long or short with entry or exit.
 */
namespace JalveVel.Business
{
    enum EventPurpose
    {
        LongEntry,
        LongExit,
        ShortEntry,
        ShortExit
    }
}

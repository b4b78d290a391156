/*
 * Entry filter choice: no filtering, keep the top N, or keep the bottom N.
 */
namespace JalveVel.Business
{
    enum EntryFilterMethod
    {
        None,
        TopN,
        BottomN
    }
}

/*
 * An order either enters or exits a position.
 */
namespace JalveVel.Reports
{
    enum OrderAction
    {
        Enter,
        Exit
    }
}

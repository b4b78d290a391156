/*
 * Two parameterless callbacks, one for popping up and one for closing.
 */
namespace JalveVel.Licensing
{
    public interface IPopupVersionInfoControl
    {
        void PoppingUp();
        void ClosingUp();
    }
}

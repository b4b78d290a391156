/*
 * Validation outcomes: Ok, or one of four other results.
 */
namespace JalveVel.Licensing
{
    enum EnumValidateResult 
    {
        Ok, InvalidKey, Revoked, Violation, PreValidateFailure
    }
}

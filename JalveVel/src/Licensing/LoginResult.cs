/*
 * Status flags, roles, profile properties, session token and raw account response produced by one
 * login attempt.
 */
using System.Collections.Generic;

namespace JalveVel.Licensing;

internal sealed class LoginResult
{
    internal bool Authenticated;
    internal bool InvalidCredentials;
    internal bool AuthServiceNotFound;
    internal bool SessionInvalid;
    internal UserServerRoles roles;
    internal Dictionary<string, object> profileProps;
    internal string SessionToken;
    internal AccountLoginResponse rawResponse;
}

/*
 * Enumerates the authentication kinds and the entitlement kinds free, paid and denied.
 */
namespace InterviewPractice.Core.Models;

public enum AuthenticationKind
{
    Development,
    Google,
    Account
}

public enum EntitlementKind
{
    Free,
    Paid,
    Denied
}

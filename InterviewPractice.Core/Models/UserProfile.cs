/*
 * Identifies the signed-in account by id, display name and email, along with the kind of
 * authentication it uses.
 */
namespace InterviewPractice.Core.Models;

/// <summary>
/// Sign-in account.
/// </summary>
public sealed class UserProfile
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required string Email { get; init; }
    public AuthenticationKind Kind { get; init; }
}

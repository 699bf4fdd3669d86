/*
 * Signs a user in by email and password, reports the current user, signs out, and gives the
 * dashboard address.
 */
using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Interfaces;

public interface IAuthenticationService
{
    UserProfile? GetCurrentUser();

    Task<UserProfile> SignInAsync(string email, string password, CancellationToken cancellationToken);

    void SignOut();

    Uri GetDashboardUri();
}

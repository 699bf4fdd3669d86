/*
 * Filters and orders interview sessions for a list query. Apply runs the optional status filter,
 * then the optional limit, then the text search, and finally the chosen sort. This order matters
 * because the limit picks the most recent sessions before searching, so a search with Limit 10
 * only looks inside those ten.
 */
namespace InterviewPractice.Core.Services;

using System.Linq;
using InterviewPractice.Core.Models;

public static class SessionQueryEvaluator
{
    public static IReadOnlyList<InterviewSession> Apply(IEnumerable<InterviewSession> sessions, SessionQuery query)
    {
        var search = query.Search?.Trim();
        IEnumerable<InterviewSession> matching = sessions;
        if (query.ActiveOrEndedOnly) matching = matching.Where(IsActiveOrEnded);
        // A Limit that is null, zero or negative applies no cap.
        if (query.Limit is > 0) matching = matching.OrderByDescending(Recency).Take(query.Limit.Value);
        if (!string.IsNullOrWhiteSpace(search)) matching = matching.Where(session => Matches(session, search));
        return Sort(matching, query.Sort).ToList();
    }

    public static bool IsActiveOrEnded(InterviewSession session) => session.Status is
        InterviewSessionStatus.Ready or InterviewSessionStatus.Connecting or InterviewSessionStatus.Ongoing
        or InterviewSessionStatus.Paused or InterviewSessionStatus.Ended or InterviewSessionStatus.Failed;

    /// <summary>
    /// A session that has ended ranks by its end time, otherwise by its start time, then by its
    /// creation time.
    /// </summary>
    private static DateTimeOffset Recency(InterviewSession session)
        => session.EndedAt ?? session.StartedAt ?? session.CreatedAt;

    /// <summary>
    /// Unrecognised sort values fall back to newest CreatedAt first. Title and status sorts break
    /// ties newest first.
    /// </summary>
    private static IEnumerable<InterviewSession> Sort(IEnumerable<InterviewSession> sessions, SessionSort sort)
        => sort switch {
            SessionSort.Oldest => sessions.OrderBy(session => session.CreatedAt),
            SessionSort.TitleAscending => sessions.OrderBy(session => session.Title, StringComparer.CurrentCultureIgnoreCase)
                .ThenByDescending(session => session.CreatedAt),
            SessionSort.TitleDescending => sessions.OrderByDescending(session => session.Title, StringComparer.CurrentCultureIgnoreCase)
                .ThenByDescending(session => session.CreatedAt),
            SessionSort.Status => sessions.OrderBy(session => Array.IndexOf(StatusOrder, session.Status))
                .ThenByDescending(session => session.CreatedAt),
            _ => sessions.OrderByDescending(session => session.CreatedAt)
        };

    /// <summary>
    /// Compares the trimmed text, ignoring case in the current culture, against title, target role,
    /// company and the enum names of type and status. Blank text matches every session.
    /// </summary>
    public static bool Matches(InterviewSession session, string search) {
        var needle = search.Trim();
        if (needle.Length == 0) return true;
        return Contains(session.Title, needle) || Contains(session.TargetRole, needle)
            || Contains(session.Company, needle) || Contains(session.SessionType.ToString(), needle)
            || Contains(session.Status.ToString(), needle);
    }

    private static bool Contains(string value, string needle)
        => !string.IsNullOrWhiteSpace(value) && value.Contains(needle, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Rank used by the Status sort: Ongoing comes first and Ended last.
    /// </summary>
    private static readonly InterviewSessionStatus[] StatusOrder = { InterviewSessionStatus.Ongoing, InterviewSessionStatus.Paused, InterviewSessionStatus.Connecting, InterviewSessionStatus.Ready, InterviewSessionStatus.Draft, InterviewSessionStatus.Failed, InterviewSessionStatus.Ended };
}

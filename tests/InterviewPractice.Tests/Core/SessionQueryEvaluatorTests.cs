/*
 * Runs SessionQueryEvaluator.Apply over four sessions created an hour apart, each with a different
 * status, and compares the resulting titles. Together the tests pin the order in which limit,
 * search and sort are applied.
 */
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;

namespace InterviewPractice.Tests.Core;

public sealed class SessionQueryEvaluatorTests
{
    /// <summary>
    /// A fixed start keeps the CreatedAt ordering the same on every run.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private static readonly InterviewSession[] Sessions =
    [
        new() { Title = "Alpha", Status = InterviewSessionStatus.Ended, CreatedAt = Start },
        new() { Title = "beta", Status = InterviewSessionStatus.Ongoing, CreatedAt = Start.AddHours(1) },
        new() { Title = "Alpha two", Status = InterviewSessionStatus.Ready, CreatedAt = Start.AddHours(2) },
        new() { Title = "Draft", Status = InterviewSessionStatus.Draft, CreatedAt = Start.AddHours(3) }
    ];

    private static string[] Titles(SessionQuery query) => SessionQueryEvaluator.Apply(Sessions, query).Select(s => s.Title).ToArray();

    [Fact]
    public void Limit_takes_the_most_recent_before_the_search()
    {
        // With a limit of 2, the two newest remaining sessions, Alpha two and beta, are taken
        // first and only then searched, so Alpha is absent. Searching first would have returned
        // both Alpha titles.
        Assert.Equal(["Alpha two"], Titles(new SessionQuery { OwnerUserId = "u", Limit = 2, Search = "alpha", ActiveOrEndedOnly = true }));
        // Search is trimmed and case-insensitive, and the default order is newest first. The next
        // line shows a term can match the status name as well as the title.
        Assert.Equal(["Alpha two", "Alpha"], Titles(new SessionQuery { OwnerUserId = "u", Search = " ALPHA " }));
        Assert.Equal(["beta"], Titles(new SessionQuery { OwnerUserId = "u", Search = "ongoing" }));
    }

    /// <summary>
    /// Title sorting ignores case, which puts "beta" before "Draft". Status order runs Ongoing,
    /// Ready, Draft, then Ended.
    /// </summary>
    [Theory]
    [InlineData(SessionSort.Newest, new[] { "Draft", "Alpha two", "beta", "Alpha" })]
    [InlineData(SessionSort.Oldest, new[] { "Alpha", "beta", "Alpha two", "Draft" })]
    [InlineData(SessionSort.TitleAscending, new[] { "Alpha", "Alpha two", "beta", "Draft" })]
    [InlineData(SessionSort.TitleDescending, new[] { "Draft", "beta", "Alpha two", "Alpha" })]
    [InlineData(SessionSort.Status, new[] { "beta", "Alpha two", "Draft", "Alpha" })]
    public void Each_sort_orders_as_named(SessionSort sort, string[] expected)
    {
        Assert.Equal(expected, Titles(new SessionQuery { OwnerUserId = "u", Sort = sort }));
    }
}

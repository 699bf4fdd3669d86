/*
 * Holds the fixed list of interview categories with their display names and descriptions, and maps
 * stored strings back to a category option. ParseStored tries the enum name first, then older
 * stored names, then a display name, and otherwise falls back to Core Technical. Any input,
 * including null or unknown text, therefore yields an option. Get depends on every looked-up
 * category having an entry in All.
 */
using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Services;

public static class CategoryCatalog
{
    /// <summary>
    /// First throws if the category has no entry in All. ParseStored checks membership before
    /// calling it.
    /// </summary>
    public static CategoryOption Get(InterviewCategory category)
        => All.First(option => option.Category == category);

    public static CategoryOption ParseStored(string? value)
    {
        // Enum.TryParse also accepts numeric strings, so "99" parses. The All check then rejects
        // it, and it falls through to the later steps.
        if (Enum.TryParse<InterviewCategory>(value, ignoreCase: true, out var category) && All.Any(option => option.Category == category))
            return Get(category);

        // Null becomes "" so the dictionary lookup never receives a null key.
        if (LegacyNames.TryGetValue(value?.Trim() ?? "", out var mapped))
            return Get(mapped);

        // Display names match without regard to case, so "system design" finds System Design.
        // Anything else gets the Core Technical default.
        return All.FirstOrDefault(option => option.Name.Equals(value, StringComparison.OrdinalIgnoreCase))
            ?? Get(InterviewCategory.CoreTechnical);
    }

    /// <summary>
    /// Older stored names map case-insensitively onto current categories. Several of them, such as
    /// AspNetCore and WebApi, map to the same one.
    /// </summary>
    private static readonly Dictionary<string, InterviewCategory> LegacyNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["CSharpDotNet"] = InterviewCategory.CoreTechnical,
            ["AspNetCore"] = InterviewCategory.Backend,
            ["WebApi"] = InterviewCategory.Backend,
            ["Angular"] = InterviewCategory.Frontend,
            ["SqlPostgreSql"] = InterviewCategory.DataAndStorage,
            ["Azure"] = InterviewCategory.CloudAndDevOps
        };

    /// <summary>
    /// The list is built once, and its order is the order callers see. Every CoachingHint here is
    /// empty.
    /// </summary>
    public static IReadOnlyList<CategoryOption> All { get; } =
    [
        new CategoryOption
        {
            Category = InterviewCategory.CoreTechnical,
            Name = "Core Technical",
            Description = "Language, algorithms, data structures, and fundamentals for the candidate's stack.",
            CoachingHint = ""
        },
        new CategoryOption
        {
            Category = InterviewCategory.Frontend,
            Name = "Frontend / UI",
            Description = "UI architecture, state, accessibility, performance, and client-side design.",
            CoachingHint = ""
        },
        new CategoryOption
        {
            Category = InterviewCategory.Backend,
            Name = "Backend / APIs",
            Description = "Services, APIs, concurrency, reliability, and server-side design.",
            CoachingHint = ""
        },
        new CategoryOption
        {
            Category = InterviewCategory.DataAndStorage,
            Name = "Data / Storage",
            Description = "Databases, queries, modeling, pipelines, and data quality.",
            CoachingHint = ""
        },
        new CategoryOption
        {
            Category = InterviewCategory.AiAndMachineLearning,
            Name = "AI / ML",
            Description = "Models, evaluation, ML systems, LLMs, and applied AI engineering.",
            CoachingHint = ""
        },
        new CategoryOption
        {
            Category = InterviewCategory.CloudAndDevOps,
            Name = "Cloud / DevOps",
            Description = "Cloud services, CI/CD, infrastructure, observability, and operations.",
            CoachingHint = ""
        },
        new CategoryOption
        {
            Category = InterviewCategory.SystemDesign,
            Name = "System Design",
            Description = "Boundaries, data flow, scaling, reliability, and tradeoffs.",
            CoachingHint = ""
        },
        new CategoryOption
        {
            Category = InterviewCategory.Behavioral,
            Name = "Behavioral / HR",
            Description = "Collaboration, conflict, ownership, and communication.",
            CoachingHint = ""
        },
        new CategoryOption
        {
            Category = InterviewCategory.ProjectBased,
            Name = "Project-based",
            Description = "Questions grounded in the uploaded resume and project experience.",
            CoachingHint = ""
        }
    ];
}

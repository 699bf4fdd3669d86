/*
 * Fixed lowercase string identifiers for screens, matched by value when navigating; History and
 * Settings are keys here as well as dedicated navigator methods.
 */
namespace InterviewPractice.Wpf.Services;

/// <summary>
/// String keys for navigation between screens.
/// </summary>
public static class NavigationKeys
{
    public const string Dashboard = "dashboard";

    public const string Resume = "resume";

    public const string Prompt = "prompt";

    public const string Mock = "mock";

    public const string Practice = "practice";

    public const string Discussion = "discussion";

    public const string History = "history";
    public const string Settings = "settings";
}

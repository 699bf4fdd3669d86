/*
 * Provides telemetry names as string constants in three groups: actions, categories and outcomes.
 * Because they are const, their values are copied into calling assemblies at compile time, so
 * changing one requires those callers to be rebuilt.
 */
namespace InterviewPractice.Core.Telemetry;

public static class AppTelemetryNames
{
    public static class Actions
    {
        public const string SignIn = "SignIn";
        public const string SignOut = "SignOut";
        public const string UserAccess = "UserAccess";
        public const string InterviewConnect = "InterviewConnect";
        public const string InterviewEnd = "InterviewEnd";
        public const string SessionCreate = "SessionCreate";
        public const string CheckUpdate = "CheckUpdate";
        public const string AppStart = "AppStart";
        public const string UnhandledException = "UnhandledException";
    }

    public static class Categories
    {
        public const string Auth = "Auth";
        public const string Access = "Access";
        public const string Session = "Session";
        public const string Update = "Update";
        public const string System = "System";
    }

    /// <summary>
    /// Outcome values are lowercase, unlike the PascalCase action and category names; keep that
    /// casing, because ordinal string comparisons treat case as significant.
    /// </summary>
    public static class Outcomes
    {
        public const string Success = "success";
        public const string Failure = "failure";
        public const string Invalid = "invalid";
        public const string Denied = "denied";
        public const string Unavailable = "unavailable";
    }
}

/*
 * Builds plain-text detail blocks from feedback and practice answers. Each non-empty list becomes
 * a titled, bulleted section, and the optional follow-up line is added last. The final Trim drops
 * the trailing newline, so all-empty input yields an empty string.
 */
namespace InterviewPractice.Core.Services;

using System.Collections.Generic;
using System.Text;
using InterviewPractice.Core.Models;

/// <summary>Formats the reusable answer schema into detail text without replaying the spoken answer.</summary>
public static class FeedbackFormatter {
    public static string FormatDetails(AnswerFeedback feedback) {
        var details = new StringBuilder();
        AppendList(details, "Strengths", feedback.Strengths);
        AppendList(details, "Improvements", feedback.Improvements);
        if (!string.IsNullOrWhiteSpace(feedback.FollowUp))
            details.AppendLine("Follow-up: " + feedback.FollowUp.Trim());
        return details.ToString().Trim();
    }

    public static string FormatStudyDetails(PracticeAnswer answer) {
        var details = new StringBuilder();
        AppendList(details, "Key points", answer.KeyPoints);
        AppendList(details, "Follow-up questions", answer.FollowUpQuestions);
        return details.ToString().Trim();
    }

    /// <summary>
    /// An empty list adds nothing, not even its title, and items are written untrimmed.
    /// </summary>
    private static void AppendList(StringBuilder builder, string title, IReadOnlyList<string> items) {
        if (items.Count == 0) return;
        builder.AppendLine(title + ":");
        foreach (var item in items) builder.AppendLine("• " + item);
    }
}

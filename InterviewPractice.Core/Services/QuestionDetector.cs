using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace InterviewPractice.Core.Services;

/// <summary>
/// Lightweight interview-question heuristic. It intentionally avoids a model round-trip during
/// transcript display so the overlay can react immediately; the manual "Answer with AI" button
/// remains the authoritative fallback for unclear real-time ASR output.
/// </summary>
public static partial class QuestionDetector {
    public static string? FindQuestion(string utterance) {
        var found = FindQuestions(utterance);
        // The last question is returned because it is the most recent thing asked.
        return found.Count == 0 ? null : found[^1];
    }

    /// <summary>Returns every recognizable question in spoken order.</summary>
    public static IReadOnlyList<string> FindQuestions(string utterance) {
        if (string.IsNullOrWhiteSpace(utterance)) return Array.Empty<string>();
        var questions = new List<string>();
        foreach (var sentence in SentenceSplit().Split(utterance.Trim())) {
            var trimmed = sentence.Trim();
            if (IsQuestion(trimmed)) questions.Add(trimmed);
        }
        return questions;
    }

    public static bool IsQuestion(string text) {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var trimmed = text.Trim();
        // Fragments shorter than 8 characters are never treated as questions, even with '?', which
        // filters out ASR noise like "ok?".
        if (trimmed.Length < 8) return false;
        if (trimmed.Contains('?')) return true;
        // Trailing '.' or '!' is removed before the starter check; each starter ends in a space,
        // so "whatever" does not match "what ".
        var lower = trimmed.TrimEnd('.', '!').ToLowerInvariant();
        string[] starters = { "what ", "why ", "how ", "when ", "where ", "who ", "which ", "can you ", "could you ",
            "would you ", "will you ", "explain ", "describe ", "define ", "tell me " };
        return starters.Any(lower.StartsWith);
    }

    /// <summary>
    /// The lookbehind keeps the punctuation on each sentence and splits only at the whitespace
    /// after it.
    /// </summary>
    [GeneratedRegex(@"(?<=[.?!])\s+", RegexOptions.CultureInvariant)]
    private static partial Regex SentenceSplit();
}

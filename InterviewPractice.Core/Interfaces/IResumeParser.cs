/*
 * Parses the resume file at a given path into a resume profile.
 */
using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Interfaces;

public interface IResumeParser
{
    Task<ResumeProfile> ParseAsync(string filePath, CancellationToken cancellationToken = default);
}

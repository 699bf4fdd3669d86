/*
 * Loads and saves the AI connection settings as one object.
 */
using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Interfaces;

public interface IAiSettingsStore
{
    AiConnectionSettings Load();
    void Save(AiConnectionSettings settings);
}

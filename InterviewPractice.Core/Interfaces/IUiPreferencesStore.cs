/*
 * Loads and saves one UiPreferences object synchronously, with no cancellation.
 */
using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Interfaces;

public interface IUiPreferencesStore
{
    UiPreferences Load();
    void Save(UiPreferences preferences);
}

/*
 * Picks a file to open from a title and a filter, returning a path string or null.
 */
namespace InterviewPractice.Core.Interfaces;

public interface IFilePicker
{
    string? PickOpenFile(string title, string filter);
}

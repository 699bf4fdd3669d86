/*
 * Lists the application themes: Light, Dark, System and Custom.
 */
namespace InterviewPractice.Core.Models;

public enum AppTheme
{
    Light,
    Dark,
    System,
    Custom
}

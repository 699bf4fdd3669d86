/*
 * Captures the primary screen synchronously as one screenshot image.
 */
using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Interfaces;

public interface IScreenshotCapture
{
    ScreenshotImage CapturePrimaryScreen();
}

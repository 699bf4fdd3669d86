namespace InterviewPractice.Core.Models;

/// <summary>
/// A captured image, held in memory.
/// </summary>
public sealed class ScreenshotImage
{
    /// <summary>
    /// Width and Height describe the image and are not checked against the PNG bytes.
    /// </summary>
    public required byte[] Png { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
}

/*
 * Defines two fixed hotkeys, Hide with Id 1 and Show with Id 2, both using the Control modifier
 * flag.
 */
namespace InterviewPractice.Core.Services;

public readonly record struct WindowVisibilityHotkey(int Id, int Modifiers, int VirtualKey)
{
    public const int Control = 0x0002;

    public static WindowVisibilityHotkey Hide { get; } = new(1, Control, 0x51);
    public static WindowVisibilityHotkey Show { get; } = new(2, Control, 0x57);
}

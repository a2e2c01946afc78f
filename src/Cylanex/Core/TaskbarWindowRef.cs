namespace Cylanex.Core;

/// <summary>
/// Two refs are equal only when handle, process id and Birth all match.
/// </summary>
public readonly record struct TaskbarWindowRef(long Hwnd, uint Pid, long Birth);

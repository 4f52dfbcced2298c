namespace DC100WinUI3.Models;

/// <summary>One sample: Time in seconds from the session's start, Value in the session's unit.</summary>
public readonly record struct CurrentPoint(double Time, double Value);

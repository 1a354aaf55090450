namespace Airwave.Core;

/// <summary>Lengths of time in seconds, the unit every stored time uses.</summary>
public static class Time
{
    public const int Minute = 60;
    public const int Hour = 3600;
    public const int Day = 86400;
}

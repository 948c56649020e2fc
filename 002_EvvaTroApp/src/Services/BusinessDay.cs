namespace EvvaTro.App.Services;

/// <summary>
/// The working day the task form offers by default, in minutes from midnight.
/// </summary>
public static class BusinessDay
{
    public const int Open = 9 * 60;
    public const int Close = 18 * 60;

    /// <summary>The finish minute as a time picker can show it: no later than 23:59.</summary>
    public static int DayFinishMin(int minutes) => Math.Clamp(minutes, 0, 24 * 60 - 1);

    public static TimeSpan TimeOfDayFromMinutes(int minutes) => TimeSpan.FromMinutes(DayFinishMin(minutes));
}

using System;

namespace Kalends;

/// <summary>
/// One item the view shows; KalendsEvent and the program's own items implement it.
/// </summary>
public interface IKalendsEvent
{
    string Id { get; }
    string Title { get; }
    DateTime Start { get; }
    DateTime End { get; }
    bool IsAllDay { get; }
    KalendsColor Color { get; }
    bool IsReadOnly { get; }
    string? Subtitle { get; }
}

public interface IKalendsCalendar
{
    string Id { get; }
    string Name { get; }
    KalendsColor Color { get; }
    bool IsVisible { get; }
}

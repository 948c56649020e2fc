using System;
using EvvaTro.Core.Calendar;
using Kalends;

namespace EvvaTro.App.Calendar;

/// <summary>
/// Адаптер записи календаря ЛоуМатик (<see cref="CalendarEntry"/>)
/// к интерфейсу <see cref="IKalendsEvent"/> библиотеки Kalends.
/// Таким образом один и тот же <see cref="KalendsView"/> можно наполнять
/// как событиями (заседаний, встреч), так и задачами/сроками с одинаковым цветом и тултипами.
/// </summary>
internal sealed class CalendarKalendsItem : IKalendsEvent
{
    /// <summary>
    /// Wraps an entry without copying it, so every property reads the current values of that entry
    /// rather than a snapshot.
    /// </summary>
    public CalendarKalendsItem(CalendarEntry entry)
    {
        // A null entry is rejected here because every member below dereferences Entry with no null
        // check.
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
    }

    /// <summary>Исходная запись календаря.</summary>
    public CalendarEntry Entry { get; }

    /// <summary>
    /// Id passes through unchanged, so uniqueness within a view depends on the ids the entries
    /// already carry.
    /// </summary>
    public string Id => Entry.Id;
    public string Title => Entry.Title;
    public DateTime Start => Entry.Start;
    public DateTime End => Entry.End;
    public bool IsAllDay => Entry.IsAllDay;
    /// <summary>
    /// Read-only state comes straight from the entry, so it is the entry, not this adapter, that
    /// decides whether the item may be edited.
    /// </summary>
    public bool IsReadOnly => Entry.IsReadOnly;

    /// <summary>Вторая строка рамки события — место/идентификаторы, если они есть.</summary>
    public string? Subtitle => string.IsNullOrWhiteSpace(Entry.DetailsLine) ? null : Entry.DetailsLine;

    /// <summary>
    /// Цвет рамки события. События календаря — фиолетовым, если это заседание
    /// (<see cref="CalendarEntry.IsHearing"/>), иначе синим; задачи и сроки —
    /// красноватым, если просрочены, иначе зелёным.
    /// </summary>
    public KalendsColor Color => Entry.Kind == CalendarEntryKind.Event
        ? (Entry.IsHearing
            ? KalendsColor.FromRgb(0x74, 0x4D, 0xA9)    // фиолетовый — заседания
            : KalendsColor.FromRgb(0x00, 0x5F, 0xB8))   // синий — прочие события
        : (Entry.IsOverdue
            ? KalendsColor.FromRgb(0xD1, 0x34, 0x38)    // красный — просроченное
            : KalendsColor.FromRgb(0x10, 0x7C, 0x41));  // зелёный — обычная задача/срок
}

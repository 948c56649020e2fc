/*
 * Supplies one shared set of Russian interface texts for the Kalends calendar view. The set is
 * built once in a static property initializer. Several entries are composite format templates with
 * numbered placeholders such as {0}, and two contain "\n" line breaks.
 */
using EvvaTro.Core.Calendar;
using Kalends;

namespace EvvaTro.App.Calendar;

/// <summary>
/// Русские строки компонента <see cref="KalendsView"/>
/// (привязаны к текстам ЛоуМатик).
/// </summary>
internal static class KalendsRu
{
    /// <summary>
    /// The getter-only property with an initializer is assigned once, when the class is first used,
    /// so every read returns the same instance rather than a new copy.
    /// </summary>
    public static KalendsStrings Strings { get; } = new()
    {
        AllDay = "Весь день",
        AllDayLabel = "ВЕСЬ\nДЕНЬ",
        OpenEvent = "Открыть",
        Selected = "Выбрано",
        DuplicateEvent = "Новая задача",
        DeleteEvent = "Удалить",
        Today = "Сегодня",
        MoreEvents = "Ещё {0}",
        EmptyTitle = "На эти дни ничего нет",
        EmptySearchTitle = "Ничего не найдено",
        EmptySubtitle = "Добавьте задачу или выберите другой период.",
        CreateEvent = "+ Новая задача",
        DragCancelled = "Перенос отменён",
        DragToDate = "Перетащите на дату",
        DragToDateHint = "На {0} · Esc — отмена",
        DragResizeHint = "{0} — {1} · {2} мин · Esc — отмена",
        EventTooltip = "{0}\n{1}\n{2}"
    };
}

/*
 * Binds the generic filter engine to cases, contacts and tasks. For each section, Fields describes
 * what the filter panel offers: the key, the label, the value kind with its operators, and any
 * options. Atoms maps the same keys to accessors that read the value from an item. Criterion.Apply
 * looks up a criterion's field key in Atoms and skips it if absent, so every key in Fields needs a
 * matching atom to take effect. Option ids here must equal the strings the matching Option
 * accessor returns.
 */
using EvvaTro.Core.Cases;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Tasks;

namespace EvvaTro.Core.Queries;

public static class CaseFilterCatalog
{
    public static IReadOnlyList<FilterFieldDescriptor> Fields { get; } =
    [
        FilterFieldDescriptor.Of("status", "Статус", FilterValueKind.Option,
            CaseStatusOption.All.Select(item => new FilterOption(((int)item.Value).ToString(), item.Label)).ToList()),
        FilterFieldDescriptor.Of("type", "Тип", FilterValueKind.Option, CaseType.Catalog.Select(item => new FilterOption(item.Code, item.Label)).ToList()),
        FilterFieldDescriptor.Of("title", "Название", FilterValueKind.Text),
        FilterFieldDescriptor.Of("number", "Номер или УИД", FilterValueKind.Text),
        FilterFieldDescriptor.Of("client", "Клиент", FilterValueKind.Text),
        FilterFieldDescriptor.Of("debt", "Задолженность, ₽", FilterValueKind.Money),
        FilterFieldDescriptor.Of("start", "Начало", FilterValueKind.Date),
        FilterFieldDescriptor.Of("updated", "Изменено", FilterValueKind.Date),
        FilterFieldDescriptor.Of("personal", "Личное дело", FilterValueKind.Flag),
    ];

    public static IReadOnlyDictionary<string, FilterAtom<CaseItem>> Atoms { get; } = new Dictionary<string, FilterAtom<CaseItem>>
    {
        ["status"] = new() { Option = item => ((int)item.Status).ToString() },
        ["type"] = new() { Option = item => item.Code },
        ["title"] = new() { Text = item => item.DisplayTitle },
        ["number"] = new() { Text = item => item.NumberInCourt + " " + item.Uid },
        ["client"] = new() { Text = item => string.Join(" ", item.Participants.Where(p => CaseRoles.IsClient(p.Role)).Select(p => p.PersonName)) },
        ["debt"] = new() { Money = item => item.BasicDebt + item.FineDebt + item.OverhaulDebt + item.OverhaulFineDebt },
        ["start"] = new() { Date = item => item.Start },
        ["updated"] = new() { Date = item => (item.UpdatedAt ?? item.CreatedAt) is { } at ? DateOnly.FromDateTime(at.LocalDateTime) : null },
        ["personal"] = new() { Flag = item => item.AccessNum == 0 },
    };
}

public static class ContactFilterCatalog
{
    public static IReadOnlyList<FilterFieldDescriptor> Fields { get; } =
    [
        FilterFieldDescriptor.Of("type", "Тип", FilterValueKind.Option, [new("1", "Физ. лицо"), new("2", "Юр. лицо")]),
        FilterFieldDescriptor.Of("name", "Имя или наименование", FilterValueKind.Text),
        FilterFieldDescriptor.Of("inn", "ИНН", FilterValueKind.Text),
        FilterFieldDescriptor.Of("phone", "Телефон", FilterValueKind.Text),
        FilterFieldDescriptor.Of("email", "Email", FilterValueKind.Text),
        FilterFieldDescriptor.Of("birth", "Дата рождения", FilterValueKind.Date),
    ];

    public static IReadOnlyDictionary<string, FilterAtom<Person>> Atoms { get; } = new Dictionary<string, FilterAtom<Person>>
    {
        ["type"] = new() { Option = item => ((int)item.Type).ToString() },
        ["name"] = new() { Text = item => item.DisplayName },
        ["inn"] = new() { Text = item => item.Inn },
        ["phone"] = new() { Text = item => string.Join(" ", item.Phones.Select(channel => channel.Value)) },
        ["email"] = new() { Text = item => string.Join(" ", item.Emails.Select(channel => channel.Value)) },
        ["birth"] = new() { Date = item => item.BirthDate },
    };
}

public static class TaskFilterCatalog
{
    public static IReadOnlyList<FilterFieldDescriptor> Fields { get; } =
    [
        FilterFieldDescriptor.Of("bucket", "Корзина", FilterValueKind.Option, GtdStatusOption.Board.Select(item => new FilterOption(item.Code, item.Label)).ToList()),
        FilterFieldDescriptor.Of("caption", "Название", FilterValueKind.Text),
        FilterFieldDescriptor.Of("case", "Дело", FilterValueKind.Text),
        FilterFieldDescriptor.Of("executor", "Исполнитель", FilterValueKind.Text),
        FilterFieldDescriptor.Of("due", "Срок", FilterValueKind.Date),
        FilterFieldDescriptor.Of("done", "Выполнена", FilterValueKind.Flag),
        FilterFieldDescriptor.Of("overdue", "Просрочена", FilterValueKind.Flag),
    ];

    public static IReadOnlyDictionary<string, FilterAtom<TaskItem>> Atoms { get; } = new Dictionary<string, FilterAtom<TaskItem>>
    {
        ["bucket"] = new() { Option = item => GtdStatusOption.Find(item.GtdStatus)?.Code },
        ["caption"] = new() { Text = item => item.Caption },
        ["case"] = new() { Text = item => item.CaseTitle },
        ["executor"] = new() { Text = item => item.ExecutorName },
        ["due"] = new() { Date = item => item.DueDate },
        ["done"] = new() { Flag = item => item.IsDone },
        ["overdue"] = new() { Flag = item => item.IsOverdue },
    };
}

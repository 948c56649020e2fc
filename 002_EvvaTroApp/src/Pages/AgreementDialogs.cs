/*
 * Builds the WinUI dialogs that show an agreement card and edit an agreement with its parties,
 * financial engagements, linked cases, fee components, payers and fee modifiers. The card dialog
 * reports which follow-up the user picked: edit, new charge, open a charge, or close. The editor
 * nests small row and block classes, each owning its own controls, and each exposes a Root
 * element, a Removed event and a Build method. Editor.Build walks that tree top-down and assembles
 * a fresh Agreement; any FinanceWriteException it throws is shown inside the dialog and keeps the
 * dialog open. Shared helpers lay out text lines, rows, cards and code pickers, and convert
 * between DateOnly and picker dates.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Finance;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Globalization;

namespace EvvaTro.App.Pages;

internal static class AgreementDialogs
{
    /// <summary>
    /// Passes the call straight to the app-wide dialog service so pages can reach it through this
    /// class.
    /// </summary>
    public static Task TipAsync(XamlRoot xamlRoot, string title, string message) =>
        Services.AppDialogs.TipAsync(xamlRoot, title, message);

    /// <summary>
    /// Shows a read-only summary of the agreement with one button per charge, then maps the way the
    /// dialog closed to an AgreementCardResult the caller acts on.
    /// </summary>
    public static async Task<AgreementCardResult> ShowCardAsync(
        XamlRoot xamlRoot,
        Agreement agreement,
        IReadOnlyList<Charge> charges)
    {
        // Starts as Close and is replaced only when a charge button is clicked; the button
        // handlers below write into this captured local.
        var pending = new AgreementCardResult(AgreementCardAction.Close, null);
        // Declared before the charge buttons are built because their Click handlers must hide the
        // dialog, which is created only after all children exist; the lambdas read it when
        // clicked, not when created.
        ContentDialog? dialog = null;
        var children = new List<UIElement>
        {
            Line("Статус", agreement.StatusLine),
            Line("Тип", agreement.DocumentTypeLabel),
            Line("Валюта", agreement.Currency),
            Line("Срок", agreement.PeriodLabel),
            Line("Клиент", agreement.ClientName),
            Line("Исполнитель", agreement.ProviderName),
            Line("Предмет", string.IsNullOrWhiteSpace(agreement.Description) ? "—" : agreement.Description),
            Line("К соглашению", agreement.ParentTitle ?? "—"),
            Line("Поручения", agreement.EngagementCountLabel)
        };

        // Each party, engagement, matter and fee gets its own labelled line, so the panel grows
        // with the agreement's contents.
        foreach (var party in agreement.Parties)
            children.Add(Line("Сторона", party.Line));
        foreach (var engagement in agreement.Engagements)
        {
            children.Add(Line("Поручение", engagement.TitleLine + " · " + engagement.StatusLabel));
            if (!string.IsNullOrWhiteSpace(engagement.Subject)) children.Add(Line("Предмет поручения", engagement.Subject));
            foreach (var matter in engagement.Matters)
                children.Add(Line("Дело", matter.Line));
            // The payment-terms header appears only when the engagement has at least one fee
            // component.
            if (engagement.FeeComponents.Count > 0) children.Add(Header("Условия оплаты"));
            foreach (var fee in engagement.FeeComponents)
            {
                // DueDays is optional; for example DueDays 10 appends " · оплата в течение 10 дн",
                // and null appends nothing.
                var due = fee.DueDays is { } days ? $" · оплата в течение {days} дн" : "";
                // Inactive fees are still listed but get a suffix marking them as inactive.
                var inactive = fee.Active ? "" : " · неактивно";
                children.Add(Line(fee.TypeLabel, $"{fee.Title} · {fee.AmountLabel}{due}{inactive}"));
                if (!string.IsNullOrWhiteSpace(fee.SuccessCondition))
                    children.Add(Line("Условие успеха", fee.SuccessCondition));
            }
        }

        // The header shows the count only when there are charges, e.g. three charges give
        // "Начисления (3)".
        children.Add(Header(charges.Count == 0 ? "Начисления" : $"Начисления ({charges.Count})"));
        // With no charges, a single explanatory line replaces the list.
        if (charges.Count == 0)
            children.Add(Line(
                "Список",
                "Пока нет. Начислить можно только вручную — абонентку и повременку клиент не заводит."));
        foreach (var charge in charges)
        {
            // Each charge is a full-width button so it can be opened straight from the card.
            var open = new Button
            {
                Content = charge.Line,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // A fixed automation id makes every charge button findable by UI automation.
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(open, "ChargeOpen");
            // Records the charge's Guid and hides the dialog; a dialog closed through Hide does
            // not report a Primary or Secondary result, so the check after ShowAsync sees the
            // pending action instead.
            open.Click += (_, _) =>
            {
                pending = new AgreementCardResult(AgreementCardAction.OpenCharge, charge.Guid);
                dialog?.Hide();
            };
            children.Add(open);
        }

        dialog = new ContentDialog
        {
            Title = agreement.Title,
            Content = Form(720, children.ToArray()),
            PrimaryButtonText = "Изменить",
            SecondaryButtonText = "Начислить",
            CloseButtonText = "Закрыть",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = xamlRoot
        };
        // Waits until the dialog closes, whether by a button or by a charge click calling Hide.
        var result = await Services.AppDialogs.ShowAsync(dialog);
        // A charge click takes priority over the dialog result.
        if (pending.Action != AgreementCardAction.Close) return pending;
        // Primary maps to editing, Secondary to creating a charge; anything else, including
        // Escape, counts as Close.
        return result switch
        {
            ContentDialogResult.Primary => new AgreementCardResult(AgreementCardAction.Edit, null),
            ContentDialogResult.Secondary => new AgreementCardResult(AgreementCardAction.NewCharge, null),
            _ => new AgreementCardResult(AgreementCardAction.Close, null)
        };
    }

    /// <summary>
    /// Opens the agreement editor and returns the built Agreement on save, or null on cancel; a
    /// null existing means a new agreement seeded from today's date.
    /// </summary>
    public static async Task<Agreement?> ShowEditorAsync(
        XamlRoot xamlRoot,
        Agreement? existing,
        IReadOnlyList<Person> people,
        IReadOnlyList<CaseItem> cases,
        IReadOnlyList<Agreement> parents)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // New agreements start from AgreementRules.CreateBlank, so the editor always has a source
        // object to read defaults and Guid from.
        var source = existing ?? AgreementRules.CreateBlank(today);
        var editor = new Editor(source, people, cases, parents);
        Agreement? result = null;
        var dialog = new ContentDialog
        {
            Title = existing is null ? "Новое соглашение" : "Соглашение",
            Content = editor.Root,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot
        };
        // Validation runs while the dialog is closing. A Build failure shows its message in the
        // editor and cancels the close, so the user keeps the edits and can correct them.
        dialog.Closing += (_, args) =>
        {
            // Only Save triggers Build; Cancel closes without validating.
            if (args.Result != ContentDialogResult.Primary) return;
            try { result = editor.Build(); }
            catch (Exception error)
            {
                editor.ShowError(error.Message);
                args.Cancel = true;
            }
        };
        var chosen = await Services.AppDialogs.ShowAsync(dialog);
        // result is set only by a successful Build, and it is returned only when the dialog really
        // closed through Save.
        return chosen == ContentDialogResult.Primary ? result : null;
    }

    /// <summary>
    /// A wrapping "label: value" text line used throughout the card.
    /// </summary>
    private static TextBlock Line(string label, string value) => new()
    {
        Text = label + ": " + value,
        TextWrapping = TextWrapping.WrapWholeWords
    };

    /// <summary>
    /// Stacks the children vertically inside a scroller capped at 620 pixels tall. Horizontal
    /// scrolling is disabled so wide content wraps to the dialog width instead of scrolling
    /// sideways.
    /// </summary>
    private static ScrollViewer Form(double minWidth, params UIElement[] children)
    {
        var panel = new StackPanel
        {
            Spacing = 10,
            MinWidth = minWidth
        };
        foreach (var child in children) panel.Children.Add(child);
        return new ScrollViewer
        {
            Content = panel,
            MaxHeight = 620,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
    }

    /// <summary>
    /// Creates an empty fee component and pre-fills its creditor from the provider seed and its
    /// payer from the client seed. A blank seed adds no party, so the fee block later shows an
    /// empty payer row instead.
    /// </summary>
    private static FeeComponent BlankFee((string? Provider, string? Client) seeds)
    {
        var fee = FeeComponent.CreateBlank();
        if (!string.IsNullOrWhiteSpace(seeds.Provider))
            fee.Parties.Add(new FeeComponentParty { Role = "creditor", PersonGuid = seeds.Provider });
        if (!string.IsNullOrWhiteSpace(seeds.Client))
            fee.Parties.Add(new FeeComponentParty { Role = "payer", PersonGuid = seeds.Client });
        return fee;
    }

    /// <summary>
    /// Returns null for blank input and the parsed kopeck amount otherwise. Invalid text throws
    /// FinanceWriteException with the parser's own message, or with invalidMessage when the parser
    /// gives none.
    /// </summary>
    private static long? ParseMoney(string? text, string invalidMessage)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!FinanceMoney.TryParseKopecks(text, out var kopecks, out var error))
            throw new FinanceWriteException(error ?? invalidMessage);
        return kopecks;
    }

    /// <summary>
    /// A labelled date picker whose empty state shows the placeholder text.
    /// </summary>
    private static CalendarDatePicker DatePicker(string header, DateOnly? value) => new()
    {
        Header = header,
        Date = ToOffset(value),
        PlaceholderText = "не указана",
        MinWidth = 220,
        MaxHeight = 72
    };

    /// <summary>Выпадающий список закрытых кодов: фактический код, понятное название.</summary>
    private static CodePick Combo(
        string header,
        IReadOnlyList<CodeChoice> items,
        string? selected) =>
        new CodePick(header, items, selected);

    /// <summary>
    /// Builds the picker choices from the known codes. If the stored current code is not among them
    /// (compared ignoring case), it is appended at the end so an unknown existing value still shows
    /// and survives a save.
    /// </summary>
    private static List<CodeChoice> Codes(
        IReadOnlyList<string> known,
        Func<string, string> label,
        string? current)
    {
        var items = known.Select(code => new CodeChoice(code, label(code))).ToList();
        if (!string.IsNullOrWhiteSpace(current) && items.All(item =>
            !string.Equals(item.Code, current, StringComparison.OrdinalIgnoreCase)))
            items.Add(new CodeChoice(current!, label(current!)));
        return items;
    }

    /// <summary>
    /// Falls back to the caller's value, usually the source object's code, when the picker holds no
    /// code.
    /// </summary>
    private static string ReadCode(CodePick box, string fallback) =>
        string.IsNullOrWhiteSpace(box.SelectedCode) ? fallback : box.SelectedCode!;

    /// <summary>
    /// A bold section header with a small top margin to separate groups.
    /// </summary>
    private static TextBlock Header(string text) => new()
    {
        Text = text,
        Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
        Margin = new Thickness(0, 8, 0, 0)
    };

    /// <summary>
    /// Lays the children side by side in equal star-width columns, e.g. three children each get a
    /// third of the width.
    /// </summary>
    private static Grid Row(params FrameworkElement[] children)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        for (var index = 0; index < children.Length; index++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(children[index], index);
            grid.Children.Add(children[index]);
        }
        return grid;
    }

    /// <summary>
    /// Wraps the children in a padded card with a subtle background, used for each party,
    /// engagement and fee component.
    /// </summary>
    private static Border Box(params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = 8 };
        foreach (var child in children) panel.Children.Add(child);
        return new Border
        {
            Child = panel,
            Padding = new Thickness(12),
            Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SubtleFillColorSecondaryBrush"],
            CornerRadius = new CornerRadius(4)
        };
    }

    /// <summary>
    /// Puts the date at midnight with a zero offset so the picker shows the same calendar day.
    /// </summary>
    private static DateTimeOffset? ToOffset(DateOnly? value) => value is { } date
        ? new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero)
        : null;

    /// <summary>
    /// Reads DateTime, the clock time in the value's own offset, so the chosen calendar day is kept
    /// as is and not shifted to local time.
    /// </summary>
    private static DateOnly? FromOffset(DateTimeOffset? value) => value is { } date
        ? DateOnly.FromDateTime(date.DateTime)
        : null;

    /// <summary>
    /// Holds the whole editor form: header fields, the party rows and the engagement blocks. The
    /// lists _parties and _engagements mirror _partyHost and _engagementHost, and Build reads only
    /// the lists.
    /// </summary>
    private sealed class Editor
    {
        private readonly Agreement _source;
        /// <summary>
        /// Choice lists start with an empty-Guid "none" entry followed by the known items; entries
        /// referenced by the agreement but missing from the inputs are appended in the constructor.
        /// </summary>
        private readonly List<PersonChoice> _people;
        private readonly List<CaseChoice> _cases;
        private readonly List<ParentChoice> _parents;
        private readonly TextBox _number;
        private readonly CalendarDatePicker _date;
        private readonly CalendarDatePicker _start;
        private readonly CalendarDatePicker _finish;
        private readonly CodePick _documentType;
        private readonly TextBox _currency;
        private readonly TextBox _description;
        private readonly DialogSuggest _parent;
        private readonly StackPanel _partyHost = new() { Spacing = 8 };
        private readonly StackPanel _engagementHost = new() { Spacing = 12 };
        private readonly TextBlock _error;
        private readonly List<PartyRow> _parties = [];
        private readonly List<EngagementBlock> _engagements = [];

        /// <summary>
        /// Choice lists are completed before any row is built, because the rows copy these lists
        /// into their pickers when they are created.
        /// </summary>
        public Editor(
            Agreement source,
            IReadOnlyList<Person> people,
            IReadOnlyList<CaseItem> cases,
            IReadOnlyList<Agreement> parents)
        {
            _source = source;
            // The empty-Guid entry lets a picker represent "not chosen"; Build turns an empty
            // selection back into null.
            _people = [new PersonChoice("", "Не выбран"), .. people.Select(person => new PersonChoice(person.Guid, person.DisplayName))];
            // Adds people referenced by existing parties and by fee parties who are missing from
            // the supplied list, so their pickers can still show the current person.
            foreach (var party in source.Parties)
                EnsurePerson(party.PersonGuid, party.PersonName);
            foreach (var party in source.Engagements.SelectMany(item => item.FeeComponents).SelectMany(item => item.Parties))
                EnsurePerson(party.PersonGuid, party.PersonName);

            _cases = [new CaseChoice("", "Дело не указано")];
            _cases.AddRange(cases.Select(item => new CaseChoice(item.Guid, item.DisplayTitle)));
            foreach (var matter in source.Engagements.SelectMany(item => item.Matters))
                EnsureCase(matter.CaseGuid, matter.CaseTitle);

            _parents = [new ParentChoice("", "Нет (основное)")];
            // The agreement itself is left out of the parent list so it cannot be chosen as its
            // own parent.
            _parents.AddRange(parents
                .Where(item => !AgreementRules.SameGuid(item.Guid, source.Guid))
                .Select(item => new ParentChoice(item.Guid, item.Title)));
            // A current parent missing from the supplied list is still added, named by its title
            // or by its Guid when no title is known.
            if (!string.IsNullOrWhiteSpace(source.ParentGuid) && _parents.All(item =>
                !AgreementRules.SameGuid(item.Guid, source.ParentGuid)))
                _parents.Add(new ParentChoice(source.ParentGuid!, source.ParentTitle ?? source.ParentGuid!));

            _number = new TextBox { Header = "Номер", Text = source.Number, MinWidth = 220 };
            _date = DatePicker("Дата", source.Date);
            _start = DatePicker("Начало срока", source.Start);
            _finish = DatePicker("Окончание срока", source.Finish);
            _documentType = Combo("Тип документа", Codes(AgreementDocumentTypes.All, AgreementDocumentTypes.Label, source.DocumentType), source.DocumentType);
            // An empty currency shows as RUB; Build applies the same default.
            _currency = new TextBox { Header = "Валюта", Text = string.IsNullOrWhiteSpace(source.Currency) ? "RUB" : source.Currency, MinWidth = 120 };
            _description = new TextBox
            {
                Header = "Описание / предмет",
                Text = source.Description ?? "",
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 64
            };
            _parent = new DialogSuggest(
                "Дополнительное к соглашению",
                _parents.Select(item => (item.Guid, item.Name)),
                source.ParentGuid,
                "Номер или название основного",
                "Нет (основное)",
                true);
            // Hidden until ShowError runs; it sits at the top of the form so messages are visible
            // without scrolling.
            _error = new TextBlock
            {
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
                TextWrapping = TextWrapping.WrapWholeWords,
                Visibility = Visibility.Collapsed
            };

            // Existing parties and engagements become rows first, so the host panels are filled
            // before Root is assembled.
            foreach (var party in source.Parties) AddParty(party);
            foreach (var engagement in source.Engagements) AddEngagement(engagement);

            var addParty = new Button { Content = "Добавить сторону" };
            addParty.Click += (_, _) => AddParty(new AgreementParty());
            var addEngagement = new Button { Content = "Добавить поручение" };
            // A new engagement starts active with manual matter handling and one blank fee
            // component seeded from the parties as they stand at click time.
            addEngagement.Click += (_, _) => AddEngagement(new Engagement
            {
                Title = "Основное поручение",
                Status = "active",
                NewMatterPolicy = "manual",
                FeeComponents = [BlankFee(CurrentSeeds())],
                ReplaceFeeComponents = true
            });

            Root = Form(
                720,
                _error,
                Row(_number, _date),
                Row(_start, _finish),
                Row(_documentType.Root, _currency),
                _description,
                _parent.Box,
                Header("Стороны"),
                _partyHost,
                addParty,
                Header("Финансовые поручения"),
                _engagementHost,
                addEngagement);
        }

        public UIElement Root { get; }

        /// <summary>
        /// Shows a validation message; ShowEditorAsync calls it when Build throws.
        /// </summary>
        public void ShowError(string message)
        {
            _error.Text = message;
            _error.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Assembles a new Agreement from the form. It keeps Guid, CreatedAt, DenySync and Usn from
        /// the source because the form does not edit them. Nested Build calls may throw
        /// FinanceWriteException, which stops the whole build.
        /// </summary>
        public Agreement Build()
        {
            // Hides any earlier message before validating again.
            _error.Visibility = Visibility.Collapsed;
            var parent = _parent.SelectedGuid;
            return new Agreement
            {
                Guid = _source.Guid,
                Number = _number.Text ?? "",
                Date = FromOffset(_date.Date),
                Start = FromOffset(_start.Date),
                Finish = FromOffset(_finish.Date),
                DocumentType = ReadCode(_documentType, _source.DocumentType),
                Currency = string.IsNullOrWhiteSpace(_currency.Text) ? "RUB" : _currency.Text.Trim(),
                Description = _description.Text,
                ParentGuid = string.IsNullOrWhiteSpace(parent) ? null : parent,
                CreatedAt = _source.CreatedAt,
                DenySync = _source.DenySync,
                Usn = _source.Usn,
                Parties = _parties.Select(row => row.Build()).ToList(),
                Engagements = _engagements.Select(block => block.Build()).ToList()
            };
        }

        /// <summary>
        /// The Removed handler takes the row out of both the list and the panel, so a removed party
        /// neither shows nor reaches Build.
        /// </summary>
        private void AddParty(AgreementParty party)
        {
            var row = new PartyRow(party, _people);
            row.Removed += () =>
            {
                _parties.Remove(row);
                _partyHost.Children.Remove(row.Root);
            };
            _parties.Add(row);
            _partyHost.Children.Add(row.Root);
        }

        /// <summary>
        /// Each engagement block gets CurrentSeeds as a delegate, so fee components added later are
        /// seeded from the parties at that moment, not from the parties at construction.
        /// </summary>
        private void AddEngagement(Engagement engagement)
        {
            var block = new EngagementBlock(engagement, _cases, _people, CurrentSeeds);
            block.Removed += () =>
            {
                _engagements.Remove(block);
                _engagementHost.Children.Remove(block.Root);
            };
            _engagements.Add(block);
            _engagementHost.Children.Add(block.Root);
        }

        /// <summary>
        /// Builds every party row afresh and lets AgreementRules pick the provider and the client;
        /// either Guid is null when no party qualifies.
        /// </summary>
        private (string? Provider, string? Client) CurrentSeeds()
        {
            var parties = _parties.Select(row => row.Build()).ToList();
            return (
                AgreementRules.Provider(parties)?.PersonGuid,
                AgreementRules.Client(parties)?.PersonGuid);
        }

        /// <summary>
        /// Skips blank Guids and Guids already listed, as judged by AgreementRules.SameGuid; the
        /// name may be null.
        /// </summary>
        private void EnsurePerson(string? guid, string? name)
        {
            if (string.IsNullOrWhiteSpace(guid) || _people.Any(item => AgreementRules.SameGuid(item.Guid, guid))) return;
            _people.Add(new PersonChoice(guid, name));
        }

        private void EnsureCase(string? guid, string? title)
        {
            if (string.IsNullOrWhiteSpace(guid) || _cases.Any(item => AgreementRules.SameGuid(item.Guid, guid))) return;
            _cases.Add(new CaseChoice(guid, title));
        }
    }

    /// <summary>
    /// One editable agreement party: a person, a role, primary and signatory flags, a signing basis
    /// and a note.
    /// </summary>
    private sealed class PartyRow
    {
        private readonly AgreementParty _source;
        private readonly DialogSuggest _person;
        private readonly CodePick _role;
        private readonly CheckBox _primary;
        private readonly CheckBox _signatory;
        private readonly TextBox _basis;
        private readonly TextBox _note;

        public PartyRow(AgreementParty source, IReadOnlyList<PersonChoice> people)
        {
            _source = source;
            // Passes the existing person Guid as the initial selection; the Editor has already
            // made sure that person is in the list.
            _person = new DialogSuggest("Человек", people.Select(item => (item.Guid, item.Name)), source.PersonGuid, "Имя или наименование", "Не выбран", true);
            _role = Combo("Роль", Codes(AgreementPartyRoles.All, AgreementPartyRoles.Label, source.Role), source.Role);
            _primary = new CheckBox { Content = "Основная сторона", IsChecked = source.IsPrimary };
            _signatory = new CheckBox { Content = "Подписант", IsChecked = source.IsSignatory };
            _basis = new TextBox { Header = "Основание подписи", Text = source.SignatoryBasis ?? "" };
            _note = new TextBox { Header = "Заметка", Text = source.Note ?? "" };
            var remove = new Button { Content = "Убрать сторону" };
            remove.Click += (_, _) => Removed?.Invoke();
            Root = Box(Row(_person.Box, _role.Root), Row(_primary, _signatory), _basis, _note, remove);
        }

        public Border Root { get; }
        public event Action? Removed;

        /// <summary>
        /// Keeps the party Guid from the source and turns an empty person selection into null.
        /// Unchecked or indeterminate boxes count as false.
        /// </summary>
        public AgreementParty Build() => new()
        {
            Guid = _source.Guid,
            Role = ReadCode(_role, _source.Role),
            PersonGuid = string.IsNullOrWhiteSpace(_person.SelectedGuid) ? null : _person.SelectedGuid,
            IsPrimary = _primary.IsChecked == true,
            IsSignatory = _signatory.IsChecked == true,
            SignatoryBasis = _basis.Text,
            Note = _note.Text
        };
    }

    /// <summary>
    /// One financial engagement, with its own matter rows and fee component blocks. _seeds comes
    /// from the Editor and is read only when a fee component is added.
    /// </summary>
    private sealed class EngagementBlock
    {
        private readonly Engagement _source;
        private readonly IReadOnlyList<CaseChoice> _cases;
        private readonly IReadOnlyList<PersonChoice> _people;
        private readonly Func<(string? Provider, string? Client)> _seeds;
        private readonly TextBox _title;
        private readonly TextBox _subject;
        private readonly TextBox _included;
        private readonly TextBox _excluded;
        private readonly CodePick _status;
        private readonly CodePick _policy;
        private readonly CalendarDatePicker _start;
        private readonly CalendarDatePicker _finish;
        private readonly StackPanel _matterHost = new() { Spacing = 8 };
        private readonly StackPanel _feeHost = new() { Spacing = 8 };
        private readonly List<MatterRow> _matters = [];
        private readonly List<FeeComponentBlock> _fees = [];

        public EngagementBlock(Engagement source, IReadOnlyList<CaseChoice> cases, IReadOnlyList<PersonChoice> people, Func<(string?, string?)> seeds)
        {
            _source = source;
            _cases = cases;
            _people = people;
            _seeds = seeds;
            _title = new TextBox { Header = "Название поручения", Text = source.Title };
            _subject = new TextBox { Header = "Предмет поручения", Text = source.Subject };
            _included = new TextBox { Header = "Входит в объём", Text = source.ScopeIncluded ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
            _excluded = new TextBox { Header = "Не входит в объём", Text = source.ScopeExcluded ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
            _status = Combo("Статус поручения", Codes(EngagementStatusCodes.All, EngagementStatusCodes.Label, source.Status), source.Status);
            _policy = Combo("Новые дела", Codes(NewMatterPolicies.All, NewMatterPolicies.Label, source.NewMatterPolicy), source.NewMatterPolicy);
            _start = DatePicker("Начало поручения", source.Start);
            _finish = DatePicker("Окончание поручения", source.Finish);
            foreach (var matter in source.Matters) AddMatter(matter);
            foreach (var fee in source.FeeComponents) AddFee(fee);

            var addMatter = new Button { Content = "Добавить дело" };
            addMatter.Click += (_, _) => AddMatter(new EngagementMatter());
            var addFee = new Button { Content = "Добавить финансовый компонент" };
            // New fee components are seeded from the agreement's current provider and client
            // parties.
            addFee.Click += (_, _) => AddFee(BlankFee(_seeds()));
            var remove = new Button { Content = "Убрать поручение" };
            remove.Click += (_, _) => Removed?.Invoke();
            // The header shows the title at creation time and does not follow later edits to the
            // title box.
            Root = Box(
                Header(string.IsNullOrWhiteSpace(source.Title) ? "Поручение" : source.Title),
                _title, _subject, Row(_status.Root, _policy.Root), Row(_start, _finish),
                _included, _excluded, Header("Дела поручения"), _matterHost, addMatter,
                Header("Финансовые условия"), _feeHost, addFee, remove);
        }

        public Border Root { get; }
        public event Action? Removed;

        /// <summary>
        /// Builds the engagement with ReplaceFeeComponents always true, and passes each fee block's
        /// position as its sort order. For example, after deleting the first of three fees, the
        /// remaining two get orders 0 and 1.
        /// </summary>
        public Engagement Build() => new()
        {
            Guid = _source.Guid,
            Title = _title.Text ?? "",
            Subject = _subject.Text ?? "",
            ScopeIncluded = _included.Text,
            ScopeExcluded = _excluded.Text,
            Status = ReadCode(_status, _source.Status),
            NewMatterPolicy = ReadCode(_policy, _source.NewMatterPolicy),
            Start = FromOffset(_start.Date),
            Finish = FromOffset(_finish.Date),
            Matters = _matters.Select(row => row.Build()).ToList(),
            FeeComponents = _fees.Select((block, index) => block.Build(index)).ToList(),
            ReplaceFeeComponents = true
        };

        /// <summary>
        /// Removal clears the row from both the list and the panel.
        /// </summary>
        private void AddMatter(EngagementMatter matter)
        {
            var row = new MatterRow(matter, _cases);
            row.Removed += () =>
            {
                _matters.Remove(row);
                _matterHost.Children.Remove(row.Root);
            };
            _matters.Add(row);
            _matterHost.Children.Add(row.Root);
        }

        /// <summary>
        /// Fee blocks share the person list so creditor and payer pickers offer the same people.
        /// </summary>
        private void AddFee(FeeComponent fee)
        {
            var block = new FeeComponentBlock(fee, _people);
            block.Removed += () =>
            {
                _fees.Remove(block);
                _feeHost.Children.Remove(block.Root);
            };
            _fees.Add(block);
            _feeHost.Children.Add(block.Root);
        }
    }

    /// <summary>
    /// Editor for one fee component. The pricing type and funding mode decide which fields are
    /// visible, and Build validates the fields and produces a FeeComponent with its creditor and
    /// payer parties.
    /// </summary>
    private sealed class FeeComponentBlock
    {
        private readonly FeeComponent _source;
        private readonly IReadOnlyList<PersonChoice> _people;
        private readonly CodePick _type;
        private readonly TextBox _title;
        private readonly TextBox _basis;
        private readonly TextBox _amount;
        private readonly TextBox _rate;
        private readonly TextBox _currency;
        private readonly TextBox _dueDays;
        private readonly CodePick _recurrence;
        private readonly CodePick _proration;
        private readonly TextBox _unitName;
        private readonly TextBox _success;
        private readonly CodePick _funding;
        private readonly DialogSuggest _creditor;
        private readonly ToggleSwitch _active;
        private readonly TextBlock _partyHint;
        private readonly Button _addPayer;
        private readonly StackPanel _partyHost = new() { Spacing = 8 };
        private readonly StackPanel _payerHost = new() { Spacing = 8 };
        private readonly StackPanel _modifierHost = new() { Spacing = 8 };
        private readonly List<PayerRow> _payers = [];
        private readonly List<ModifierRow> _modifiers = [];

        public FeeComponentBlock(FeeComponent source, IReadOnlyList<PersonChoice> people)
        {
            _source = source;
            _people = people;
            _type = Combo("Способ расчёта", Codes(FeeTypes.All, FeeTypes.Label, source.Type), source.Type);
            _title = new TextBox { Header = "Название", Text = source.Title };
            _basis = new TextBox { Header = "Основание и формула расчёта", Text = source.CalculationBasis ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
            _amount = new TextBox { Header = "Сумма, ₽", Text = FinanceMoney.FormatField(source.Amount), PlaceholderText = "0,00" };
            _rate = new TextBox { Header = "Ставка, ₽", Text = FinanceMoney.FormatField(source.RateDefault), PlaceholderText = "0,00" };
            _currency = new TextBox { Header = "Валюта", Text = string.IsNullOrWhiteSpace(source.Currency) ? "RUB" : source.Currency, MinWidth = 80 };
            _dueDays = new TextBox { Header = "Срок оплаты, дней", Text = source.DueDays?.ToString(CultureInfo.InvariantCulture) ?? "" };
            _recurrence = Combo("Период", Codes(RecurrencePeriods.All, RecurrencePeriods.Label, source.RecurrencePeriod ?? "month"), source.RecurrencePeriod ?? "month");
            _proration = Combo("Неполный период", Codes(ProrationModes.All, ProrationModes.Label, source.Proration), source.Proration);
            _unitName = new TextBox { Header = "Единица расчёта", Text = source.UnitName ?? "", PlaceholderText = "задача, заседание, документ…" };
            _success = new TextBox { Header = "Условие гонорара успеха", Text = source.SuccessCondition ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
            _funding = Combo("Финансирование", Codes(FundingModes.All, FundingModes.Label, source.FundingMode), source.FundingMode);
            // The initial creditor is the component's Creditor when set, otherwise the Guid of the
            // first party with role "creditor"; a component made by BlankFee supplies it from the
            // provider seed.
            _creditor = new DialogSuggest("Получатель денег", people.Select(item => (item.Guid, item.Name)), source.Creditor?.Guid ?? source.Parties.FirstOrDefault(party => party.Role == "creditor")?.PersonGuid, "Имя или наименование", "Не выбран", true);
            _active = new ToggleSwitch { Header = "Активно для начислений", IsOn = source.Active, OnContent = "Да", OffContent = "Нет" };
            _partyHint = new TextBlock
            {
                Text = "Для нескольких получателей создайте отдельные финансовые компоненты.",
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                TextWrapping = TextWrapping.WrapWholeWords
            };
            // Existing payer parties become rows. A non-pro-bono component with none gets one
            // empty payer row, so there is always something to fill in.
            foreach (var party in source.Parties.Where(item => item.Role == "payer")) AddPayer(party);
            if (_payers.Count == 0 && source.FundingMode != "pro_bono")
                AddPayer(new FeeComponentParty { Role = "payer" });
            foreach (var modifier in source.Modifiers) AddModifier(modifier);

            _addPayer = new Button { Content = "Добавить плательщика" };
            _addPayer.Click += (_, _) => AddPayer(new FeeComponentParty { Role = "payer" });
            var addModifier = new Button { Content = "Добавить скидку или ограничение" };
            addModifier.Click += (_, _) => AddModifier(new FeeModifier());
            var remove = new Button { Content = "Удалить" };
            remove.Click += (_, _) => Removed?.Invoke();

            // Both pickers re-run RefreshVisibility on change; the direct call applies the initial
            // layout before the panel is shown.
            _type.Changed += RefreshVisibility;
            _funding.Changed += RefreshVisibility;
            RefreshVisibility();
            _partyHost.Children.Add(_creditor.Box);
            _partyHost.Children.Add(_partyHint);
            _partyHost.Children.Add(Header("Плательщики"));
            _partyHost.Children.Add(_payerHost);
            _partyHost.Children.Add(_addPayer);
            Root = Box(
                Row(Header("Условия оплаты по данному предмету"), _active, remove),
                Row(_type.Root, _title),
                _basis,
                Row(_amount, _rate, _currency, _dueDays),
                Row(_recurrence.Root, _proration.Root),
                _unitName,
                _success,
                _funding.Root,
                _partyHost,
                Header("Договорные скидки и ограничения (справочно)"),
                _modifierHost,
                addModifier);
        }

        public Border Root { get; }
        public event Action? Removed;

        /// <summary>
        /// Validates the fields in a fixed order (title, currency, amounts, due days, type-specific
        /// fields, then parties and modifiers) and throws FinanceWriteException at the first
        /// failure. The message names the component by its trimmed title.
        /// </summary>
        public FeeComponent Build(int sortOrder)
        {
            var title = _title.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(title))
                throw new FinanceWriteException("Укажите название каждого финансового условия.");
            var type = ReadCode(_type, _source.Type);
            var mode = ReadCode(_funding, _source.FundingMode);
            // Blank currency becomes RUB; anything else is trimmed and upper-cased, e.g. " usd "
            // becomes "USD".
            var currency = string.IsNullOrWhiteSpace(_currency.Text) ? "RUB" : _currency.Text.Trim().ToUpperInvariant();
            // After normalising, the code must be exactly three Latin letters A–Z; "RU" or "РУБ"
            // is rejected.
            if (currency.Length != 3 || currency.Any(letter => letter is < 'A' or > 'Z'))
                throw new FinanceWriteException($"Укажите трёхбуквенный код валюты в условии «{title}».");
            // Amount and rate are both optional here and hold kopecks when present.
            var amount = ParseMoney(_amount.Text, $"Неверная сумма в условии «{title}».");
            var rate = ParseMoney(_rate.Text, $"Неверная ставка в условии «{title}».");
            if (amount < 0) throw new FinanceWriteException($"Сумма в условии «{title}» не может быть отрицательной.");
            if (rate < 0) throw new FinanceWriteException($"Ставка в условии «{title}» не может быть отрицательной.");
            int? dueDays = null;
            if (!string.IsNullOrWhiteSpace(_dueDays.Text))
            {
                // Due days must be a non-negative integer in invariant format, e.g. " 30 " gives
                // 30, while "-1" or "7.5" are rejected.
                if (!int.TryParse(_dueDays.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedDue) || parsedDue < 0)
                    throw new FinanceWriteException($"Срок оплаты в условии «{title}» должен быть целым неотрицательным числом.");
                dueDays = parsedDue;
            }
            // A recurring fee needs a positive periodic amount; a blank or zero amount is
            // rejected.
            if (type == "recurring" && (amount is null || amount <= 0))
                throw new FinanceWriteException($"Укажите периодическую плату в условии «{title}».");
            var success = string.IsNullOrWhiteSpace(_success.Text) ? null : _success.Text.Trim();
            // A success fee needs a non-blank description of its success condition.
            if (type == "success" && string.IsNullOrWhiteSpace(success))
                throw new FinanceWriteException($"Опишите условие гонорара успеха «{title}».");

            var parties = new List<FeeComponentParty>();
            // Pro bono components are saved with no parties; every other mode needs one creditor
            // and at least one payer.
            if (mode != "pro_bono")
            {
                var creditor = _creditor.SelectedGuid;
                if (string.IsNullOrWhiteSpace(creditor))
                    throw new FinanceWriteException($"Выберите получателя денег в условии «{title}».");
                // Reuses the previous creditor's Guid so the saved creditor party keeps the same
                // Guid across edits; a new Guid is created only when there was none.
                var previous = _source.Parties.FirstOrDefault(item => item.Role == "creditor");
                parties.Add(new FeeComponentParty
                {
                    Guid = previous?.Guid ?? Guid.NewGuid().ToString(),
                    Role = "creditor",
                    PersonGuid = creditor
                });
                var payers = _payers.Select(row => row.Build()).ToList();
                // Every payer row must have a person selected; a single empty row fails here.
                if (payers.Count == 0 || payers.Any(item => string.IsNullOrWhiteSpace(item.PersonGuid)))
                    throw new FinanceWriteException($"Выберите всех плательщиков в условии «{title}».");
                if (payers.Count > 1)
                {
                    // With several payers each share must be positive, and the shares must total
                    // 10000 basis points (100 %). For example, 60 % and 40 % give 6000 + 4000 =
                    // 10000 and pass, while 50 % and 40 % fail.
                    var shares = payers.Select(item => item.ShareBps ?? 0).ToList();
                    if (shares.Any(item => item <= 0) || shares.Sum() != 10000)
                        throw new FinanceWriteException($"Доли плательщиков в условии «{title}» должны составлять 100 %.");
                    foreach (var payer in payers) payer.Responsibility = "split";
                }
                else
                {
                    // A lone payer carries no share and is marked sole.
                    payers[0].ShareBps = null;
                    payers[0].Responsibility = "sole";
                }
                parties.AddRange(payers);
            }
            // Modifiers get the title so their error messages name this component.
            var modifiers = _modifiers.Select(row => row.Build(title)).ToList();
            return new FeeComponent
            {
                Guid = _source.Guid,
                Type = type,
                Title = title,
                CalculationBasis = _basis.Text,
                Amount = amount,
                RateDefault = rate,
                Currency = currency,
                FundingMode = mode,
                RecurrencePeriod = type == "recurring" ? ReadCode(_recurrence, _source.RecurrencePeriod ?? "month") : null,
                Proration = ReadCode(_proration, _source.Proration),
                DueDays = dueDays,
                UnitName = type == "unit" ? _unitName.Text : null,
                SuccessCondition = type == "success" ? success : null,
                SortOrder = sortOrder,
                Active = _active.IsOn,
                Parties = parties,
                Modifiers = modifiers
            };
        }

        /// <summary>
        /// Adding or removing a payer refreshes share visibility, because the share box appears
        /// only when there is more than one payer.
        /// </summary>
        private void AddPayer(FeeComponentParty party)
        {
            var row = new PayerRow(party, _people);
            row.Removed += () =>
            {
                _payers.Remove(row);
                _payerHost.Children.Remove(row.Root);
                RefreshPayerShares();
            };
            _payers.Add(row);
            _payerHost.Children.Add(row.Root);
            RefreshPayerShares();
        }

        private void AddModifier(FeeModifier modifier)
        {
            var row = new ModifierRow(modifier);
            row.Removed += () =>
            {
                _modifiers.Remove(row);
                _modifierHost.Children.Remove(row.Root);
            };
            _modifiers.Add(row);
            _modifierHost.Children.Add(row.Root);
        }

        private void RefreshPayerShares()
        {
            // Share boxes show only for two or more payers; PayerRow.Build then ignores a hidden
            // share.
            foreach (var payer in _payers) payer.SetShareVisible(_payers.Count > 1);
        }

        /// <summary>
        /// Shows only the fields relevant to the selected pricing type and funding mode, and
        /// relabels amount and rate. For example, "hourly" shows the rate as a per-hour rate and
        /// hides amount, period and proration; "pro_bono" funding hides the whole parties section.
        /// </summary>
        private void RefreshVisibility()
        {
            var type = ReadCode(_type, _source.Type);
            var funding = ReadCode(_funding, _source.FundingMode);
            _amount.Header = type == "recurring" ? "Сумма за период, ₽" : "Сумма, ₽";
            _rate.Header = type == "hourly" ? "Ставка за час, ₽" : "Ставка за единицу, ₽";
            _amount.Visibility = type is "fixed" or "recurring" or "success" ? Visibility.Visible : Visibility.Collapsed;
            _rate.Visibility = type is "hourly" or "unit" ? Visibility.Visible : Visibility.Collapsed;
            _recurrence.Visibility = type == "recurring" ? Visibility.Visible : Visibility.Collapsed;
            _proration.Visibility = type == "recurring" ? Visibility.Visible : Visibility.Collapsed;
            _unitName.Visibility = type == "unit" ? Visibility.Visible : Visibility.Collapsed;
            _success.Visibility = type == "success" ? Visibility.Visible : Visibility.Collapsed;
            _partyHost.Visibility = funding == "pro_bono" ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// One payer line with a person picker, a percentage share and a remove button.
    /// </summary>
    private sealed class PayerRow
    {
        private readonly FeeComponentParty _source;
        private readonly DialogSuggest _person;
        private readonly TextBox _share;

        public PayerRow(FeeComponentParty source, IReadOnlyList<PersonChoice> people)
        {
            _source = source;
            _person = new DialogSuggest("Плательщик", people.Select(item => (item.Guid, item.Name)), source.PersonGuid, "Имя или наименование", "Не выбран", true);
            _share = new TextBox { Header = "Доля, %", Text = FinanceMoney.FormatPercent(source.ShareBps), MinWidth = 90 };
            var remove = new Button { Content = "Удалить" };
            remove.Click += (_, _) => Removed?.Invoke();
            Root = Row(_person.Box, _share, remove);
        }

        public UIElement Root { get; }
        public event Action? Removed;

        public void SetShareVisible(bool visible) => _share.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Parses the share only when its box is visible and not blank, turning a percentage into
        /// basis points. A parse failure throws with the parser's message or a generic one.
        /// Responsibility follows the share: null gives sole, a value gives split.
        /// </summary>
        public FeeComponentParty Build()
        {
            int? share = null;
            if (_share.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(_share.Text))
            {
                if (!FinanceMoney.TryParseBps(_share.Text, out var parsed, out var error))
                    throw new FinanceWriteException(error ?? "Неверная доля.");
                share = parsed;
            }
            return new FeeComponentParty
            {
                Guid = _source.Guid,
                Role = "payer",
                PersonGuid = string.IsNullOrWhiteSpace(_person.SelectedGuid) ? null : _person.SelectedGuid,
                ShareBps = share,
                Responsibility = share is null ? "sole" : "split"
            };
        }
    }

    /// <summary>
    /// One contractual discount or limit, whose value is either a percentage or a money amount
    /// depending on the value-type picker.
    /// </summary>
    private sealed class ModifierRow
    {
        private readonly FeeModifier _source;
        private readonly CodePick _kind;
        private readonly CodePick _valueType;
        private readonly TextBox _value;

        public ModifierRow(FeeModifier source)
        {
            _source = source;
            _kind = Combo("Вид", Codes(FeeModifierKinds.All, FeeModifierKinds.Label, source.Kind), source.Kind);
            _valueType = Combo("Формат", Codes(FeeModifierValueTypes.All, FeeModifierValueTypes.Label, source.ValueType), source.ValueType);
            _value = new TextBox { Header = source.ValueType == "percent" ? "Значение, %" : "Значение, ₽", Text = source.ValueType == "percent" ? FinanceMoney.FormatPercent((int)source.Value) : FinanceMoney.FormatField(source.Value) };
            // Switching the value type only relabels the box; the text is reinterpreted in Build.
            _valueType.Changed += () => _value.Header = ReadCode(_valueType, _source.ValueType) == "percent" ? "Значение, %" : "Значение, ₽";
            var remove = new Button { Content = "Удалить условие" };
            remove.Click += (_, _) => Removed?.Invoke();
            Root = Row(_kind.Root, _valueType.Root, _value, remove);
        }

        public UIElement Root { get; }
        public event Action? Removed;

        /// <summary>
        /// Parses the value as basis points for "percent" and as kopecks otherwise; a zero,
        /// negative or unparsable value throws. The description is carried over unchanged because
        /// the row does not edit it.
        /// </summary>
        public FeeModifier Build(string title)
        {
            var valueType = ReadCode(_valueType, _source.ValueType);
            long value;
            if (valueType == "percent")
            {
                if (!FinanceMoney.TryParseBps(_value.Text, out var parsed, out var error) || parsed <= 0)
                    throw new FinanceWriteException(error ?? $"Укажите положительное значение скидки или ограничения в условии «{title}».");
                value = parsed;
            }
            else
            {
                if (!FinanceMoney.TryParseKopecks(_value.Text, out value, out var error) || value <= 0)
                    throw new FinanceWriteException(error ?? $"Укажите положительное значение скидки или ограничения в условии «{title}».");
            }
            return new FeeModifier
            {
                Guid = _source.Guid,
                Kind = ReadCode(_kind, _source.Kind),
                ValueType = valueType,
                Value = value,
                Description = _source.Description
            };
        }
    }

    /// <summary>
    /// Links an engagement to a case, with a relation code and a note; an empty case selection is
    /// saved as null.
    /// </summary>
    private sealed class MatterRow
    {
        private readonly EngagementMatter _source;
        private readonly DialogSuggest _case;
        private readonly CodePick _relation;
        private readonly TextBox _note;

        public MatterRow(EngagementMatter source, IReadOnlyList<CaseChoice> cases)
        {
            _source = source;
            _case = new DialogSuggest("Дело", cases.Select(item => (item.Guid, item.Name)), source.CaseGuid, "Название или номер дела", "Дело не указано", true);
            _relation = Combo("Связь", Codes(MatterRelationTypes.All, MatterRelationTypes.Label, source.Relation), source.Relation);
            _note = new TextBox { Header = "Заметка", Text = source.Note ?? "" };
            var remove = new Button { Content = "Убрать дело" };
            remove.Click += (_, _) => Removed?.Invoke();
            Root = Row(_case.Box, _relation.Root, _note, remove);
        }

        public UIElement Root { get; }
        public event Action? Removed;

        public EngagementMatter Build() => new()
        {
            Guid = _source.Guid,
            CaseGuid = string.IsNullOrWhiteSpace(_case.SelectedGuid) ? null : _case.SelectedGuid,
            Relation = ReadCode(_relation, _source.Relation),
            Note = _note.Text
        };
    }

    /// <summary>
    /// A labelled drop-down for closed code lists that keeps the selected code apart from the label
    /// shown to the user.
    /// </summary>
    private sealed class CodePick
    {
        private readonly DropDownButton _button;

        public CodePick(string header, IReadOnlyList<CodeChoice> items, string? selected)
        {
            // Picks the item matching the selected code ignoring case, otherwise the first item,
            // so the picker always starts on some choice.
            var current = items.FirstOrDefault(item => string.Equals(item.Code, selected, StringComparison.OrdinalIgnoreCase)) ?? items[0];
            SelectedCode = current.Code;
            _button = new DropDownButton
            {
                Content = current.Name,
                MinWidth = 220,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var flyout = new MenuFlyout();
            foreach (var item in items)
            {
                // Each menu item's handler captures its own choice.
                var choice = item;
                var option = new MenuFlyoutItem { Text = choice.Name };
                option.Click += (_, _) =>
                {
                    // Choosing the already selected code does nothing, so Changed fires only on a
                    // real change.
                    if (string.Equals(SelectedCode, choice.Code, StringComparison.OrdinalIgnoreCase)) return;
                    SelectedCode = choice.Code;
                    _button.Content = choice.Name;
                    Changed?.Invoke();
                };
                flyout.Items.Add(option);
            }
            _button.Flyout = flyout;
            Root = new StackPanel
            {
                Spacing = 4,
                MinWidth = 220,
                Children =
                {
                    new TextBlock
                    {
                        Text = header,
                        Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"]
                    },
                    _button
                }
            };
        }

        public FrameworkElement Root { get; }
        public string? SelectedCode { get; private set; }
        public event Action? Changed;

        /// <summary>
        /// Forwards visibility to the whole labelled panel, so hiding a picker also hides its
        /// caption.
        /// </summary>
        public Visibility Visibility
        {
            get => Root.Visibility;
            set => Root.Visibility = value;
        }
    }

    /// <summary>
    /// Guid–name pairs fed to the suggest boxes; an empty Guid stands for "none selected".
    /// </summary>
    private sealed record PersonChoice(string Guid, string Name);
    private sealed record CaseChoice(string Guid, string Name);
    private sealed record ParentChoice(string Guid, string Name);
    /// <summary>
    /// Pairs a stored code with the label shown in the drop-down.
    /// </summary>
    private sealed record CodeChoice(string Code, string Name);
}

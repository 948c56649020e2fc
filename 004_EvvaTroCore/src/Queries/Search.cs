/*
 * Global search over the workspace's lists, plus a small on-disk history of queries and opened
 * results. SearchCatalog loads every list into one SearchQueryInput. SearchEngine.Search then
 * turns the query into terms: either the trimmed text, or the UID and case numbers that
 * CourtSearchUrl pulls out of a pasted court link. It returns up to perKindLimit hits per kind, in
 * SearchHitKind order, and Grouped buckets them for display. SearchHistory loads its JSON file
 * lazily on first use, keeps the eight newest entries of each list, and rewrites the whole file
 * after every change.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using EvvaTro.Core.Assignments;
using EvvaTro.Core.Authorities;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Documents;
using EvvaTro.Core.Finance;
using EvvaTro.Core.Monitoring;
using EvvaTro.Core.Tasks;
using EvvaTro.Core.Time;
using EvvaTro.Core.Workspace;

namespace EvvaTro.Core.Queries;

/// <summary>What a search hit is; the order is the order of the kind chips.</summary>
public enum SearchHitKind
{
    /// <summary>
    /// The declared order matters: Search adds kinds in this order, and Grouped sorts groups by the
    /// enum value, so reordering members reorders the result groups.
    /// </summary>
    Case, Contact, Task, Time, MonitoringCase, MonitoringRequest, Assignment, Agreement, Invoice, Act, Payment, Document, Template, PowerOfAttorney,
}

public static class SearchHitKindInfo
{
    /// <summary>
    /// Returns a Russian user-facing label. The final discard arm covers PowerOfAttorney and any
    /// value not listed.
    /// </summary>
    public static string Label(SearchHitKind kind) => kind switch
    {
        SearchHitKind.Case => "Дела", SearchHitKind.Contact => "Контакты", SearchHitKind.Task => "Задачи", SearchHitKind.Time => "Время",
        SearchHitKind.MonitoringCase => "Мониторинг: дела", SearchHitKind.MonitoringRequest => "Мониторинг: запросы", SearchHitKind.Assignment => "Поручения",
        SearchHitKind.Agreement => "Соглашения", SearchHitKind.Invoice => "Счета", SearchHitKind.Act => "Акты", SearchHitKind.Payment => "Платежи",
        SearchHitKind.Document => "Документы", SearchHitKind.Template => "Шаблоны", _ => "Доверенности",
    };

    /// <summary>
    /// Several kinds share one glyph. The discard arm again serves PowerOfAttorney.
    /// </summary>
    public static string Glyph(SearchHitKind kind) => kind switch
    {
        SearchHitKind.Case => "\uE8B7", SearchHitKind.Contact => "\uE77B", SearchHitKind.Task => "\uE73A", SearchHitKind.Time => "\uE916",
        SearchHitKind.MonitoringCase or SearchHitKind.MonitoringRequest => "\uE9D9", SearchHitKind.Assignment => "\uE8F2", SearchHitKind.Agreement => "\uE8A5",
        SearchHitKind.Invoice or SearchHitKind.Act => "\uE9F9", SearchHitKind.Payment => "\uE8C7", SearchHitKind.Document => "\uE8A5",
        SearchHitKind.Template => "\uE8FD", _ => "\uE8D7",
    };
}

/// <summary>
/// Carries the item's own id, without the kind prefix that SearchHit.Id adds.
/// </summary>
public sealed record SearchRoute(SearchHitKind Kind, string Id);

/// <summary>
/// Id is the kind prefix plus the item id, e.g. "case-" + guid, so ids from different lists cannot
/// collide in one result list.
/// </summary>
public sealed record SearchHit(string Id, SearchHitKind Kind, string Title, string Subtitle, string? Detail, SearchRoute Route);

public sealed record SearchHitGroup(SearchHitKind Kind, IReadOnlyList<SearchHit> Hits);

/// <summary>A search result that was opened, as remembered.</summary>
public sealed class RecentSearchOpen
{
    public string Id { get; init; } = "";
    public SearchHitKind Kind { get; init; }
    public string Title { get; init; } = "";
    public string? Subtitle { get; init; }
    public string? RouteId { get; init; }
}

/// <summary>Recent queries and opened results, newest first, kept in this computer's settings folder.</summary>
public sealed class SearchHistory
{
    /// <summary>
    /// Applied separately to queries and to opened results.
    /// </summary>
    private const int Limit = 8;
    /// <summary>
    /// Called on every Load and Save rather than once. A null result keeps history in memory only.
    /// </summary>
    private readonly Func<string?> _file;
    /// <summary>
    /// This list is also the lock object for _opens and _loaded; every access to shared state locks
    /// on it.
    /// </summary>
    private readonly List<string> _queries = [];
    private readonly List<RecentSearchOpen> _opens = [];
    /// <summary>
    /// Set before the file is read, so a read that fails is not retried; the lists stay as they are
    /// for the life of the object.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// The shared instance keeps its history in search-history.json in the application data folder.
    /// </summary>
    public static SearchHistory Current { get; } = new(() => AppDataFolder.File("search-history.json"));

    /// <summary>file gives where the history is kept; null keeps it in memory only.</summary>
    public SearchHistory(Func<string?>? file = null) => _file = file ?? (() => null);

    /// <summary>
    /// The JSON shape of the history file: both lists in one object.
    /// </summary>
    private sealed record Stored(List<string> Queries, List<RecentSearchOpen> Opens);

    /// <summary>
    /// Loads on first call, then returns a copy taken under the lock, so callers can enumerate
    /// while other threads record new entries.
    /// </summary>
    public IReadOnlyList<string> Queries() { Load(); lock (_queries) return _queries.ToList(); }

    /// <summary>
    /// Locks on _queries, as every member does, because that list guards both lists.
    /// </summary>
    public IReadOnlyList<RecentSearchOpen> Opens() { Load(); lock (_queries) return _opens.ToList(); }

    public void RememberQuery(string query)
    {
        // Queries shorter than two characters after trimming are not remembered, matching the
        // two-character minimum of Search.
        var text = query?.Trim() ?? "";
        if (text.Length < 2) return;
        Load();
        lock (_queries)
        {
            // Duplicates are matched case-insensitively under the current culture. Remembering
            // "Иванов" after "иванов" leaves a single entry, with the newer spelling placed at the
            // front.
            _queries.RemoveAll(item => string.Equals(item, text, StringComparison.CurrentCultureIgnoreCase));
            _queries.Insert(0, text);
            // Trims to the newest eight: with nine entries after the insert, RemoveRange(8, 1)
            // drops the oldest.
            if (_queries.Count > Limit) _queries.RemoveRange(Limit, _queries.Count - Limit);
        }
        Save();
    }

    public void RememberOpen(SearchHit hit) =>
        RememberOpen(new RecentSearchOpen { Id = hit.Id, Kind = hit.Kind, Title = hit.Title, Subtitle = hit.Subtitle, RouteId = hit.Route.Id });

    public void RememberOpen(RecentSearchOpen open)
    {
        Load();
        lock (_queries)
        {
            // Entries are matched by the exact prefixed hit Id, so reopening a result moves it to
            // the front instead of adding a second copy.
            _opens.RemoveAll(item => item.Id == open.Id);
            _opens.Insert(0, open);
            if (_opens.Count > Limit) _opens.RemoveRange(Limit, _opens.Count - Limit);
        }
        Save();
    }

    /// <summary>
    /// Does not load the file first. Setting _loaded means the old file is never read afterwards,
    /// and the Save that follows overwrites it with empty lists.
    /// </summary>
    public void Clear()
    {
        lock (_queries)
        {
            _queries.Clear();
            _opens.Clear();
            _loaded = true;
        }
        Save();
    }

    private void Load()
    {
        lock (_queries)
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                // A missing file, a JSON null, or missing arrays all leave the lists empty. IO,
                // JSON and access errors are swallowed inside the lock, so the history simply
                // starts empty.
                if (_file() is { } path && File.Exists(path) && JsonSerializer.Deserialize<Stored>(File.ReadAllText(path)) is { } stored)
                {
                    _queries.AddRange(stored.Queries ?? []);
                    _opens.AddRange(stored.Opens ?? []);
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }
    }

    private void Save()
    {
        // With no file configured, changes stay in memory only.
        if (_file() is not { } path) return;
        try
        {
            // Creates the settings folder on first save; WriteAllText would fail if the folder did
            // not exist.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // Serializes copies of both lists under the lock, so the file always holds a
            // consistent pair. Write failures are ignored, leaving the in-memory history current.
            lock (_queries) File.WriteAllText(path, JsonSerializer.Serialize(new Stored(_queries.ToList(), _opens.ToList())));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>A link to a court card pasted into search: the address to open and the values to search the base for.</summary>
public sealed class CourtSearchUrl
{
    /// <summary>
    /// Matches a court case UID: two digits, two Latin or Cyrillic letters, four digits, then four
    /// dash-separated groups of 2 to 6 digits. For example, 12AB0001-01-2024-000123-45 matches.
    /// </summary>
    private static readonly Regex Uid = new(@"\d{2}[A-ZА-Я]{2}\d{4}(-\d{2,6}){4}", RegexOptions.IgnoreCase);

    public required Uri RequestUrl { get; init; }
    public string SourceLabel { get; init; } = "";
    public string DisplayHost { get; init; } = "";
    /// <summary>The UID and case number the link carries.</summary>
    public IReadOnlyList<string> SearchableValues { get; init; } = [];

    /// <summary>
    /// Returns null for anything that is not an absolute http(s) link to a recognized court portal.
    /// Search then treats the text as a plain substring query.
    /// </summary>
    public static CourtSearchUrl? Detect(string text)
    {
        if (!Uri.TryCreate(text?.Trim() ?? "", UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return null;
        var portal = CourtAddressValidator.PortalOf(uri.Host);
        if (portal == CourtPortal.Unknown) return null;
        // The unescaped path and query together are scanned, so a UID found in either part counts.
        // Each match is upper-cased so matches in different case collapse together.
        var decoded = Uri.UnescapeDataString(uri.PathAndQuery);
        var values = Uid.Matches(decoded).Select(match => match.Value.ToUpperInvariant()).ToList();
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            // Parameter names are compared in lower case, so "CaseNumber" and "casenumber" both
            // qualify. The unescaped value is added as given; empty values are skipped.
            if (parts.Length == 2 && parts[0].ToLowerInvariant() is "number" or "casenumber" or "case_number" or "num" && Uri.UnescapeDataString(parts[1]) is { Length: > 0 } number)
                values.Add(number);
        }
        // RequestUrl comes from CourtUrl.ForUserOpen rather than from the pasted text.
        // SourceLabel's discard arm covers every remaining portal. The values are de-duplicated
        // ignoring case, so a UID found in both the path and a number parameter appears once.
        return new CourtSearchUrl
        {
            RequestUrl = CourtUrl.ForUserOpen(uri),
            SourceLabel = portal switch
            {
                CourtPortal.MosGorSud => "Карточка дела: Мосгорсуд", CourtPortal.MosSud => "Карточка дела: мировые судьи Москвы",
                CourtPortal.Vsrf => "Карточка дела: Верховный суд", CourtPortal.KadArbitr => "Карточка дела: арбитражный суд", _ => "Карточка дела: ГАС «Правосудие»",
            },
            DisplayHost = uri.Host,
            SearchableValues = values.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
        };
    }
}

/// <summary>The workspace's lists, as one search reads them.</summary>
public sealed class SearchQueryInput
{
    /// <summary>
    /// Every list defaults to empty, so a list left unset simply yields no hits.
    /// </summary>
    public IReadOnlyList<CaseItem> Cases { get; init; } = [];
    public IReadOnlyList<Person> People { get; init; } = [];
    public IReadOnlyList<TaskItem> Tasks { get; init; } = [];
    public IReadOnlyList<TimeEntry> Time { get; init; } = [];
    public IReadOnlyList<LocalMonitoringCase> MonitoringCases { get; init; } = [];
    public IReadOnlyList<LocalMonitoringRequest> MonitoringRequests { get; init; } = [];
    public IReadOnlyList<AssignmentItem> Assignments { get; init; } = [];
    public IReadOnlyList<Agreement> Agreements { get; init; } = [];
    public IReadOnlyList<Invoice> Invoices { get; init; } = [];
    public IReadOnlyList<Act> Acts { get; init; } = [];
    public IReadOnlyList<Payment> Payments { get; init; } = [];
    public IReadOnlyList<DocumentItem> Documents { get; init; } = [];
    public IReadOnlyList<DocumentTemplate> Templates { get; init; } = [];
    public IReadOnlyList<AuthorityDoc> Authorities { get; init; } = [];
}

public static class SearchCatalog
{
    /// <summary>
    /// Each list is awaited one after another, not in parallel. The monitoring service is
    /// initialized before its synchronous GetCases and GetRequests are read.
    /// </summary>
    public static async Task<SearchQueryInput> LoadAsync(CancellationToken cancellationToken)
    {
        await LocalCourtMonitoringService.Current.InitializeAsync(cancellationToken);
        return new SearchQueryInput
        {
            Cases = await LocalCaseService.Current.ListAsync(cancellationToken),
            People = await LocalPersonService.Current.ListAsync(cancellationToken),
            Tasks = await LocalTaskService.Current.ListAsync(cancellationToken),
            Time = await LocalTimeService.Current.ListAsync(cancellationToken),
            MonitoringCases = LocalCourtMonitoringService.Current.GetCases(),
            MonitoringRequests = LocalCourtMonitoringService.Current.GetRequests(),
            Assignments = (await LocalAssignmentService.Current.ListAsync(cancellationToken)).ToList(),
            Agreements = await LocalFinanceService.Current.ListAsync(cancellationToken),
            Invoices = await LocalFinanceService.Current.ListInvoicesAsync(cancellationToken),
            Acts = await LocalFinanceService.Current.ListActsAsync(cancellationToken),
            Payments = await LocalFinanceService.Current.ListPaymentsAsync(cancellationToken),
            Documents = (await LocalDocumentService.Current.ListAsync(cancellationToken)).Items,
            Templates = await LocalDocumentService.Current.ListTemplatesAsync(cancellationToken),
            Authorities = (await LocalAuthorityService.Current.ListAsync(cancellationToken)).ToList(),
        };
    }
}

/// <summary>
/// Global search: a case-insensitive substring match over the fields each list page searches,
/// from two characters; a pasted court link searches for the UID and number it carries.
/// </summary>
public static class SearchEngine
{
    public static TimeSpan Debounce { get; } = TimeSpan.FromMilliseconds(180);

    public static string Help => "Введите не меньше двух букв: название дела, номер или УИД, ФИО, ИНН, номер счёта или документа. "
        + "Можно вставить ссылку на карточку дела с сайта суда — найдутся дела с тем же УИД.";

    /// <summary>
    /// Returns a flat list with hits in Add call order, at most perKindLimit per kind. Cancellation
    /// surfaces as OperationCanceledException thrown from the per-item check.
    /// </summary>
    public static IReadOnlyList<SearchHit> Search(string query, SearchQueryInput input, int perKindLimit, CancellationToken cancellationToken)
    {
        var text = query?.Trim() ?? "";
        if (text.Length < 2) return [];
        // A recognized court link replaces the query with its UID and numbers. For example, a link
        // carrying one UID and one number parameter gives two terms, and an item matching either
        // one is a hit.
        IReadOnlyList<string> terms = CourtSearchUrl.Detect(text) is { } court ? court.SearchableValues : [text];
        // A recognized link with no UID or number yields no hits; it does not fall back to
        // searching for the link text.
        if (terms.Count == 0) return [];
        // Checks cancellation once per candidate item. An item matches when any non-blank field
        // contains any term, ignoring case under the current culture.
        bool Match(params string?[] fields)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return terms.Any(term => fields.Any(field => !string.IsNullOrWhiteSpace(field) && field.Contains(term, StringComparison.CurrentCultureIgnoreCase)));
        }
        var hits = new List<SearchHit>();
        // Shared step for every kind. The fields delegate lists what is searched; describe builds
        // the id and display texts. The prefix keeps the global hit id unique.
        void Add<T>(IEnumerable<T> items, SearchHitKind kind, string prefix, Func<T, string?[]> fields, Func<T, (string Id, string Title, string Subtitle, string? Detail)> describe)
        {
            // Take stops scanning once perKindLimit matches are found, so later items are never
            // tested. With perKindLimit 0 no item of any kind is returned.
            foreach (var item in items.Where(item => Match(fields(item))).Take(perKindLimit))
            {
                var (id, title, subtitle, detail) = describe(item);
                hits.Add(new SearchHit(prefix + id, kind, title, subtitle, detail, new SearchRoute(kind, id)));
            }
        }
        // A client name of "—" is a placeholder for no client, so the hit gets no detail line.
        Add(input.Cases, SearchHitKind.Case, "case-",
            item => [item.Title, item.DisplayTitle, item.NumberInCourt, item.Uid, item.ClientName, item.Description, item.TypeLabel, item.StatusLabel],
            item => (item.Guid, item.DisplayTitle, item.PrimaryNumber, item.ClientName == "—" ? null : item.ClientName));
        // The detail line shows the INN when one is set, otherwise the primary phone.
        Add(input.People, SearchHitKind.Contact, "person-",
            item => [item.DisplayName, item.FullName, item.Inn, item.Ogrn, item.PrimaryPhone, item.PrimaryEmail, item.Notes],
            item => (item.Guid, item.DisplayName, item.KindLabel, item.Inn is null ? item.PrimaryPhone : "ИНН " + item.Inn));
        Add(input.Tasks, SearchHitKind.Task, "task-",
            item => [item.Caption, item.Message, item.CaseTitle, item.ExecutorName, item.BucketLabel],
            item => (item.Guid, item.DisplayCaption, item.DueLabel, item.CaseTitle));
        Add(input.Time, SearchHitKind.Time, "time-",
            item => [item.Description, item.DisplayDescription, item.CaseTitle, item.ActivityLabel, item.ClientName],
            item => (item.Guid, item.DisplayDescription, item.DateLabel + " · " + item.DurationLabel, item.CaseTitle));
        // Monitoring ids are numeric and become strings here. The title uses the case number, or
        // the UID when there is no number.
        Add(input.MonitoringCases, SearchHitKind.MonitoringCase, "mon-",
            item => [item.CaseNum, item.CaseUin, item.CourtName, item.Title],
            item => (item.Id.ToString(), "Дело № " + (item.CaseNum ?? item.CaseUin), item.CourtName, item.Status));
        // A request with a blank title is shown under its host.
        Add(input.MonitoringRequests, SearchHitKind.MonitoringRequest, "mreq-",
            item => [item.Title, item.Url, item.FilterUid, item.FilterPerson],
            item => (item.Id.ToString(), string.IsNullOrWhiteSpace(item.Title) ? item.Host : item.Title, item.Host, item.LastError));
        Add(input.Assignments, SearchHitKind.Assignment, "asg-",
            item => [item.TargetLine, item.Message, item.AssignedToName, item.AssignedByName, item.ExpectedResult],
            item => (item.Guid, item.TargetLine, item.AssignedToName + " · " + item.StatusLabel, item.DueLabel));
        Add(input.Agreements, SearchHitKind.Agreement, "agr-",
            item => [item.Number, item.Title, item.ClientName, item.ProviderName, item.Description, item.MattersLine, item.StatusLabel],
            item => (item.Guid, item.Title, item.ClientName, item.StatusLabel));
        Add(input.Invoices, SearchHitKind.Invoice, "inv-",
            item => [item.Title, item.Number, item.PayerName, item.AgreementNumber, item.StatusLabel],
            item => (item.Guid, item.Title, item.PayerName + " · " + item.SumLabel, item.StatusLabel));
        Add(input.Acts, SearchHitKind.Act, "act-",
            item => [item.Title, item.Number, item.PayerName, item.AgreementNumber, item.StatusLabel],
            item => (item.Guid, item.Title, item.PayerName + " · " + item.SumLabel, item.StatusLabel));
        // Payee() is called for every payment tested, including those that end up not matching.
        Add(input.Payments, SearchHitKind.Payment, "pay-",
            item => [item.Title, item.Number, item.PayerName, item.Payee()?.DisplayName, item.Details, item.StatusLabel],
            item => (item.Guid, item.Title, item.SumLabel + " · " + item.DateLabel, item.StatusLabel));
        // Documents, templates and powers of attorney are matched only against their precomputed
        // SearchText.
        Add(input.Documents, SearchHitKind.Document, "doc-", item => [item.SearchText], item => (item.Guid, item.Title, item.TypeName, item.CaseTitle));
        Add(input.Templates, SearchHitKind.Template, "tpl-", item => [item.SearchText], item => (item.Guid, item.Title, item.CategoryLabel, item.KindLabel));
        Add(input.Authorities, SearchHitKind.PowerOfAttorney, "poa-", item => [item.SearchText],
            item => (item.Guid, $"{item.KindLabel} № {item.Number}", item.PrincipalName, item.StatusLabel));
        return hits;
    }

    /// <summary>Hits by kind, in the chips' order.</summary>
    public static IEnumerable<SearchHitGroup> Grouped(IEnumerable<SearchHit> hits) =>
        hits.GroupBy(hit => hit.Kind).OrderBy(group => group.Key).Select(group => new SearchHitGroup(group.Key, group.ToList()));
}

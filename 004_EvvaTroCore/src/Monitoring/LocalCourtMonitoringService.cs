/*
 * Keeps the open workspace's court-case monitoring both in memory and in its SQLite MONITORING_*
 * tables, and checks requests against court web pages. InitializeAsync loads requests, cases with
 * their newest non-failure snapshot, live request–case links and the newest 500 events, then
 * starts a 30-second timer whose TickAsync passes due requests to RunAsync; RunAllAsync and
 * RunRequestAsync reach the same RunAsync by hand, and only one run may exist at a time. Each
 * check fetches cards through FetchAsync, SearchAsync and GetAsync, then CheckAsync writes
 * everything in one transaction, with SaveCardAsync storing cases, links, snapshots and events.
 * The lists are guarded by _gate, all database access waits on _database, and state changes end
 * with Raise.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using EvvaTro.Core.Workspace;
using Microsoft.Data.Sqlite;

namespace EvvaTro.Core.Monitoring;

/// <summary>
/// Court-case monitoring of the open workspace, run from this computer straight against the court
/// websites: requests (a card link, a case UID or a search by parameters) are checked on their own
/// schedule or by hand; each check reads the court card, keeps a snapshot, and records what changed
/// (first snapshot, change, error, recovery). Everything is kept in the workspace's MONITORING_*
/// tables; the pause and court host settings are this computer's (monitoring.json).
/// </summary>
public sealed class LocalCourtMonitoringService : IDisposable
{
    /// <summary>
    /// The constructor is private, so every caller shares this one instance's lists, timer and run
    /// state.
    /// </summary>
    public static LocalCourtMonitoringService Current { get; } = new();

    /// <summary>
    /// Shape a UID must have after Validate upper-cases it and removes spaces: two digits, two
    /// letters (Latin or Cyrillic), four digits, then exactly four groups of a hyphen and 2–6
    /// digits. The sample in Validate's message, 77RS0001-02-2025-001234-56, matches.
    /// </summary>
    private static readonly Regex UidPattern = new(@"^\d{2}[A-ZА-Я]{2}\d{4}(-\d{2,6}){4}$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Admits one database user at a time. LoadAsync, WriteAsync and WithExclusiveDatabaseAsync all
    /// wait on it, so a check's write cannot interleave with a reload or with an outside exclusive
    /// action. It is not reentrant.
    /// </summary>
    private readonly SemaphoreSlim _database = new(1, 1);
    /// <summary>
    /// Guards the lists below, _path, _index, _run and _pending. It is held only for short
    /// in-memory steps and never across an await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// One client serves every court page. A page taking longer than 30 seconds throws
    /// TaskCanceledException; CheckAsync records that as an unreachable site, not an abort, because
    /// the run token was not cancelled.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Cached copy read by IsPaused and replaced by SetPausedAsync. GetAsync ignores it and loads a
    /// fresh copy for each page.
    /// </summary>
    private MonitoringSettings _settings = MonitoringSettings.Load();
    /// <summary>
    /// Workspace file the lists were loaded from; null until the first successful load. TickAsync
    /// does nothing while it differs from the file now open.
    /// </summary>
    private string? _path;
    private List<Request> _requests = [];
    private List<LocalMonitoringCase> _cases = [];
    private List<LocalMonitoringEvent> _events = [];
    /// <summary>
    /// A search request can link to several cases. LastSnapshot and ToPublic take only the first
    /// link they find for a request.
    /// </summary>
    private List<(Guid Case, Guid Request)> _relations = [];
    /// <summary>
    /// Built lazily by GetCaseRegistryIndex. Set back to null whenever cases change, so the next
    /// call rebuilds it from _cases.
    /// </summary>
    private CaseMonitoringIndex? _index;
    private Timer? _timer;
    /// <summary>
    /// Non-null exactly while RunAsync runs. RunAsync uses it to refuse a second run, and
    /// CancelCurrentRunAsync uses it to find what to cancel.
    /// </summary>
    private CancellationTokenSource? _run;
    /// <summary>
    /// Ids of the current run not yet reached. RunAsync removes each one as it starts it;
    /// CancelCurrentRunAsync reschedules whatever is left.
    /// </summary>
    private List<Guid> _pending = [];
    /// <summary>
    /// 1 while a TickAsync is executing. It is set with Interlocked.Exchange, so overlapping timer
    /// callbacks return at once.
    /// </summary>
    private int _ticking;

    private LocalCourtMonitoringService()
    {
        // Sent with every court page request made through _http.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("EvvaTro/1.0");
    }

    /// <summary>Raised after every change of state, on any thread and possibly in bursts.</summary>
    public event EventHandler? StateChanged;

    /// <summary>
    /// Message of the last failed load, or null after a success. While it is set, InitializeAsync
    /// loads again even for the same file.
    /// </summary>
    public string? InitializationError { get; private set; }
    /// <summary>
    /// True for the whole of RunAsync. TickAsync skips scheduled runs while it is set.
    /// </summary>
    public bool IsChecking { get; private set; }
    /// <summary>
    /// Set by CancelCurrentRunAsync and cleared when RunAsync finishes.
    /// </summary>
    public bool IsAbortRequested { get; private set; }
    public bool IsPaused => _settings.Paused;
    /// <summary>The file monitoring keeps its data in: the workspace file.</summary>
    public string StoragePath => _path ?? LocalWorkspace.Current.FilePath;

    /// <summary>
    /// In-memory copy of one MONITORING_REQUEST_DATA row. SaveRequestAsync and CheckAsync change
    /// its fields and write them back through RequestValues. Interval is in minutes. Quiet counts
    /// checks that found no change; it goes back to 0 on a change.
    /// </summary>
    private sealed class Request
    {
        public Guid Id;
        public MonitoringRequestKind Kind;
        public string Title = "", Url = "";
        public string? Description, DirectUrl, Uid, Person, CourtName, CourtUrl, CourtCode, LastError;
        public DateTime? DateStart, DateStop;
        public int? CaseType;
        public bool IsActive, IsRunning;
        public int Interval, Quiet;
        public DateTimeOffset? LastChecked, NextCheck;
    }

    /// <summary>Loads the workspace's monitoring data when the open file changed and starts the scheduler; idempotent.</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        var path = LocalWorkspace.Current.FilePath;
        // Returns early only when the same file is already loaded and the last load succeeded.
        // Another file, or an earlier failed load, triggers a new load.
        if (path == _path && InitializationError is null) return;
        try
        {
            await LoadAsync(path, cancellationToken).ConfigureAwait(false);
            InitializationError = null;
        }
        catch (Exception ex) when (ex is SqliteException or IOException or InvalidOperationException)
        {
            // Only these three exception types are kept as InitializationError. Any other
            // exception propagates to the caller, and then this call neither starts the timer nor
            // raises StateChanged.
            InitializationError = "Не удалось прочитать данные мониторинга: " + ex.Message;
        }
        // Created once and first fires 30 seconds after the first initialization; later calls keep
        // the existing timer. The callback discards the task, which is why TickAsync catches its
        // own errors.
        _timer ??= new Timer(_ => _ = TickAsync(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        Raise();
    }

    private async Task LoadAsync(string path, CancellationToken cancellationToken)
    {
        // Waiting here keeps a load from reading while a monitoring write is in progress.
        await _database.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await LocalRows.OpenAsync(path, cancellationToken).ConfigureAwait(false);
            // A null isDeleted counts as not deleted. When the kind column is null, the kind is
            // derived from the filters: 1 when filterUID is set, otherwise 0, cast to
            // MonitoringRequestKind.
            var requests = await LocalRows.QueryAsync(connection, null, "SELECT * FROM MONITORING_REQUEST_DATA WHERE COALESCE(isDeleted, 0) = 0;", row => new Request
            {
                Id = Guid.Parse(row.Str("guid")),
                Kind = (MonitoringRequestKind)(row.Int("kind") ?? (row.Text("filterUID") is not null ? 1 : 0)),
                Title = row.Str("title"), Url = row.Str("uri"), Description = row.Text("description"),
                DirectUrl = row.Text("filterDirectCaseUrl"), Uid = row.Text("filterUID"), Person = row.Text("filterPerson"),
                CourtName = row.Text("filterCourtName"), CourtUrl = row.Text("filterCourtUrl"), CourtCode = row.Text("filterCourtCode"),
                DateStart = row.DateTime("filterDateStart"), DateStop = row.DateTime("filterDateStop"), CaseType = row.Int("filterCaseType"),
                IsActive = row.Long("isActive") != 0, Interval = row.Int("intervalMinutes") ?? 0, Quiet = row.Int("checksWithoutChanges") ?? 0,
                LastError = row.Text("lastError"), LastChecked = row.Unix("lastCheckedAt"), NextCheck = row.Unix("nextCheckAt"),
            }, cancellationToken).ConfigureAwait(false);
            // For each case, the correlated subquery picks the trackShot with the highest
            // trackShotNumber among non-failure tracks, so Snapshot holds the latest successful
            // card. A case with no such track gets a null shot.
            var cases = await LocalRows.QueryAsync(connection, null, """
                SELECT c.*, (SELECT t.trackShot FROM MONITORING_CASE_TRACKS t WHERE t.monitoringCaseGuid = c.guid AND COALESCE(t.trackIsFailure, 0) = 0
                              ORDER BY t.trackShotNumber DESC LIMIT 1) AS shot
                  FROM MONITORING_CASE_DATA c WHERE COALESCE(c.isDeleted, 0) = 0;
                """, ReadCase, cancellationToken).ConfigureAwait(false);
            // Deleted or broken links are left out. A pair that exists only as a broken row is
            // therefore absent from _relations, and SaveCardAsync inserts a new link row for it.
            var relations = await LocalRows.QueryAsync(connection, null,
                "SELECT monitoringCaseGuid, monitoringRequestGuid FROM MONITORING_REQUEST_CASE_RELATION WHERE COALESCE(isDeleted, 0) = 0 AND COALESCE(isBroken, 0) = 0;",
                row => (Guid.Parse(row.Str("monitoringCaseGuid")), Guid.Parse(row.Str("monitoringRequestGuid"))), cancellationToken).ConfigureAwait(false);
            // Only the newest 500 events are kept in memory, ordered by time and then by insertion
            // order. An unknown or null kind reads as Initial, and a null time reads as the moment
            // of loading.
            var events = await LocalRows.QueryAsync(connection, null,
                "SELECT * FROM MONITORING_EVENT WHERE COALESCE(isDeleted, 0) = 0 ORDER BY occurredAt DESC, rowid DESC LIMIT 500;", row => new LocalMonitoringEvent
                {
                    Id = Guid.Parse(row.Str("guid")),
                    Kind = row.Text("kind") switch { "changed" => MonitoringEventKind.Changed, "error" => MonitoringEventKind.Error, "recovered" => MonitoringEventKind.Recovered, _ => MonitoringEventKind.Initial },
                    OccurredAt = row.Unix("occurredAt") ?? DateTimeOffset.UtcNow,
                    CaseNumber = row.Str("caseNumber"), CourtName = row.Str("courtName"), Title = row.Str("title"), Description = row.Str("description"),
                    Details = row.Text("detail"), SourceUrl = row.Str("sourceUrl"),
                }, cancellationToken).ConfigureAwait(false);
            // All lists, the path and a cleared index are swapped together under the lock, so
            // readers never see old and new workspace data mixed.
            lock (_gate)
            {
                (_requests, _cases, _relations, _events, _path, _index) = (requests, cases, relations, events, path, null);
            }
        }
        finally
        {
            _database.Release();
        }
    }

    /// <summary>
    /// Maps one case row, plus the shot column added by LoadAsync, to a LocalMonitoringCase. A
    /// caseGuid that does not parse reads as no CRM link.
    /// </summary>
    private static LocalMonitoringCase ReadCase(Row row)
    {
        var snapshot = MonitoringCaseSnapshot.FromJson(row.Text("shot"));
        return new LocalMonitoringCase
        {
            Id = Guid.Parse(row.Str("guid")),
            CaseNum = row.Text("caseNum"), CaseUin = row.Str("caseUin"),
            CaseGuid = Guid.TryParse(row.Text("caseGuid"), out var crm) ? crm : null,
            CourtName = row.Str("courtName"), Title = row.Str("title"), Status = row.Str("status"), Judge = row.Str("judge"),
            NextHearing = row.Str("nextHearing"), Participants = row.Str("participants"), SourceUrl = row.Str("sourceUrl"),
            UpdatedAt = row.Unix("updated"), HasChanges = row.Bool("hasChanges"), Snapshot = snapshot,
        };
    }

    public IReadOnlyList<LocalMonitoringRequest> GetRequests()
    {
        // Converts inside the lock because ToPublic reads _relations and _cases without taking it.
        lock (_gate) return _requests.Select(ToPublic).ToList();
    }

    public IReadOnlyList<LocalMonitoringCase> GetCases()
    {
        // Returns a copy of the list, so callers can enumerate it while a check adds or replaces
        // cases.
        lock (_gate) return _cases.ToList();
    }

    /// <summary>Newest first.</summary>
    public IReadOnlyList<LocalMonitoringEvent> GetEvents()
    {
        // Copy of the list, kept newest first by LoadAsync and CheckAsync.
        lock (_gate) return _events.ToList();
    }

    public LocalMonitoringCase? GetCase(Guid id)
    {
        lock (_gate) return _cases.FirstOrDefault(item => item.Id == id);
    }

    public IEnumerable<Guid> GetRequestIdsForCase(Guid caseId)
    {
        // Materialized inside the lock, so the result does not enumerate _relations after the lock
        // is released.
        lock (_gate) return _relations.Where(item => item.Case == caseId).Select(item => item.Request).ToList();
    }

    /// <summary>Which CRM cases are watched; safe to call from any thread.</summary>
    public CaseMonitoringIndex GetCaseRegistryIndex()
    {
        // Built under _gate, so it matches _cases at that moment. LoadAsync, LinkCrmCaseAsync and
        // CheckAsync set it back to null after changing cases.
        lock (_gate) return _index ??= new CaseMonitoringIndex(_cases);
    }

    /// <summary>
    /// Snapshot of the first case linked to the request, or null. CheckAsync uses it to label error
    /// events with the last known case number and court.
    /// </summary>
    private MonitoringCaseSnapshot? LastSnapshot(Request request)
    {
        lock (_gate)
        {
            var caseId = _relations.FirstOrDefault(item => item.Request == request.Id).Case;
            return _cases.FirstOrDefault(item => item.Id == caseId)?.Snapshot;
        }
    }

    /// <summary>
    /// The caller must hold _gate. Host is empty when Url is not an absolute address.
    /// </summary>
    private LocalMonitoringRequest ToPublic(Request request)
    {
        var caseId = _relations.FirstOrDefault(item => item.Request == request.Id).Case;
        return new LocalMonitoringRequest
        {
            Id = request.Id, Kind = request.Kind, Title = request.Title, Description = request.Description, Url = request.Url,
            Host = Uri.TryCreate(request.Url, UriKind.Absolute, out var uri) ? uri.Host : "",
            FilterDirectCaseUrl = request.DirectUrl, FilterUid = request.Uid, FilterPerson = request.Person, FilterCourtName = request.CourtName,
            FilterCourtUrl = request.CourtUrl, FilterCourtCode = request.CourtCode, FilterDateStart = request.DateStart, FilterDateStop = request.DateStop,
            FilterCaseType = request.CaseType, IsActive = request.IsActive, IntervalMinutes = request.Interval, IsRunning = request.IsRunning,
            LastError = request.LastError, LastCheckedAt = request.LastChecked, NextCheckAt = request.NextCheck, ChecksWithoutChanges = request.Quiet,
            LastSnapshot = _cases.FirstOrDefault(item => item.Id == caseId)?.Snapshot,
        };
    }

    public Task<LocalMonitoringRequest> AddRequestAsync(MonitoringRequestDraft draft, int intervalMinutes, CancellationToken cancellationToken) =>
        SaveRequestAsync(null, draft, intervalMinutes, cancellationToken);

    public Task<LocalMonitoringRequest> UpdateRequestAsync(Guid id, MonitoringRequestDraft draft, int intervalMinutes, CancellationToken cancellationToken) =>
        SaveRequestAsync(id, draft, intervalMinutes, cancellationToken);

    private async Task<LocalMonitoringRequest> SaveRequestAsync(Guid? id, MonitoringRequestDraft draft, int intervalMinutes, CancellationToken cancellationToken)
    {
        // Validation comes first, so a bad draft throws before anything is read or written.
        var request = Validate(draft);
        request.Interval = LocalMonitoringSchedule.Normalize(intervalMinutes);
        Request? existing;
        lock (_gate) existing = id is null ? null : _requests.FirstOrDefault(item => item.Id == id);
        // An update for an id that is no longer in memory fails instead of inserting a new row.
        if (id is not null && existing is null) throw new InvalidOperationException("Запрос не найден: возможно, он удалён.");
        request.Id = id ?? Guid.NewGuid();
        // Check history (last time, last error, quiet count) carries over from the existing
        // request; a new request starts without any.
        request.LastChecked = existing?.LastChecked;
        request.LastError = existing?.LastError;
        request.Quiet = existing?.Quiet ?? 0;
        // An active request with a positive interval keeps its existing due time, or becomes due
        // now when it had none, so the next tick checks it. Other requests get no schedule.
        // Example: a new active request with 60 minutes is checked on the next 30-second tick,
        // then every 60 minutes.
        request.NextCheck = request.IsActive && request.Interval > 0 ? existing?.NextCheck ?? DateTimeOffset.UtcNow : null;
        await WriteAsync(async (connection, transaction, token) =>
        {
            var values = RequestValues(request);
            // A new request needs its guid column; an update addresses the row by id instead.
            if (existing is null)
            {
                values["guid"] = request.Id.ToString();
                await LocalRows.InsertAsync(connection, transaction, "MONITORING_REQUEST_DATA", RowKind.Root, values, null, token);
            }
            else await LocalRows.UpdateAsync(connection, transaction, "MONITORING_REQUEST_DATA", RowKind.Root, request.Id.ToString(), values, null, token);
        }, cancellationToken).ConfigureAwait(false);
        // The list changes only after the write returns, so a failed write leaves memory as it
        // was. The old object is replaced, not edited.
        lock (_gate)
        {
            _requests.RemoveAll(item => item.Id == request.Id);
            _requests.Add(request);
        }
        Raise();
        // Taken again because ToPublic reads the shared lists.
        lock (_gate) return ToPublic(request);
    }

    /// <summary>The request a draft describes, with its address; refuses what cannot be checked.</summary>
    private static Request Validate(MonitoringRequestDraft draft)
    {
        // Blank or whitespace-only input becomes null; anything else is trimmed.
        string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        var request = new Request
        {
            Kind = draft.Kind, Title = Clean(draft.Title) ?? "", Description = Clean(draft.Description), IsActive = draft.IsActive,
            CourtCode = Clean(draft.CourtCode),
        };
        switch (draft.Kind)
        {
            case MonitoringRequestKind.DirectUrl:
                if (!Uri.TryCreate(Clean(draft.DirectCaseUrl) ?? "", UriKind.Absolute, out var card))
                    throw new ArgumentException("Вставьте ссылку на карточку дела на сайте суда.");
                CourtPortal portal = default;
                string message = "";
                // The validator reports the card's portal and, when it refuses the address, a
                // message that is shown to the user as is.
                if (!CourtAddressValidator.TryValidateNetworkTarget(card, ref portal, ref message)) throw new ArgumentException(message);
                // Cards on this portal are refused even when the address itself validates.
                if (portal == CourtPortal.KadArbitr) throw new InvalidOperationException("Карточки kad.arbitr.ru пока требуют ручного импорта.");
                // The absolute form of the card address serves as both the stored filter and the
                // request's Url.
                request.DirectUrl = request.Url = card.AbsoluteUri;
                break;
            case MonitoringRequestKind.Uid:
                // Upper-casing and removing spaces happen before matching. Example: "
                // 77rs0001-02-2025-001234-56 " becomes 77RS0001-02-2025-001234-56 and passes.
                var uid = Clean(draft.Uid)?.ToUpperInvariant().Replace(" ", "");
                if (uid is null || !UidPattern.IsMatch(uid)) throw new ArgumentException("Укажите УИД дела, например 77RS0001-02-2025-001234-56.");
                request.Uid = uid;
                // The displayed Url uses the first host from UidHosts; FetchAsync still tries
                // every host.
                request.Url = UidHosts(uid)[0] + "search?uid=" + Uri.EscapeDataString(uid);
                break;
            default:
                request.Person = Clean(draft.Participant);
                request.CourtName = Clean(draft.CourtName);
                request.CourtUrl = Clean(draft.CourtUrl);
                request.DateStart = draft.RegistrationDateFrom;
                request.DateStop = draft.RegistrationDateTo;
                // Case types outside 1–6 are dropped rather than refused.
                request.CaseType = draft.CaseType is >= 1 and <= 6 ? draft.CaseType : null;
                // At least one of participant, court name or court address is required; dates and
                // case type alone are not enough.
                if (request.Person is null && request.CourtName is null && request.CourtUrl is null)
                    throw new ArgumentException("Укажите участника или суд для поиска.");
                if (request.CourtUrl is not null)
                {
                    CourtPortal courtPortal = default;
                    string courtMessage = "";
                    // A court address must parse, pass the validator and belong to the MosGorSud
                    // portal. Any failure, including a valid address on another portal, gives the
                    // same message.
                    if (!Uri.TryCreate(request.CourtUrl, UriKind.Absolute, out var court) || !CourtAddressValidator.TryValidateNetworkTarget(court, ref courtPortal, ref courtMessage)
                        || courtPortal != CourtPortal.MosGorSud)
                        throw new ArgumentException("Поиск по параметрам пока выполняется только на mos-gorsud.ru: укажите адрес суда на этом сайте.");
                }
                // The comparison applies only when both dates are set, because a lifted comparison
                // with a null operand is false. Example: a start after the stop throws; a start
                // with no stop passes.
                if (request.DateStart > request.DateStop) throw new ArgumentException("Дата регистрации «с» позже даты «по».");
                // For search requests, Url is the search address built from the cleaned filters.
                request.Url = SearchUrl(request).AbsoluteUri;
                break;
        }
        return request;
    }

    /// <summary>
    /// Column values for both insert and update; the guid column is added by the caller only on
    /// insert. Dates go through LocalRows.DateTimeText, times as whole Unix seconds, and flags as 0
    /// or 1.
    /// </summary>
    private static Dictionary<string, object?> RequestValues(Request request) => new()
    {
        ["title"] = request.Title, ["uri"] = request.Url, ["filterPerson"] = request.Person, ["filterUID"] = request.Uid,
        ["description"] = request.Description, ["kind"] = (int)request.Kind, ["filterDirectCaseUrl"] = request.DirectUrl,
        ["filterCourtCode"] = request.CourtCode, ["filterCourtName"] = request.CourtName, ["filterCourtUrl"] = request.CourtUrl,
        ["filterDateStart"] = LocalRows.DateTimeText(request.DateStart), ["filterDateStop"] = LocalRows.DateTimeText(request.DateStop),
        ["filterCaseType"] = request.CaseType, ["isActive"] = request.IsActive ? 1 : 0, ["intervalMinutes"] = request.Interval,
        ["nextCheckAt"] = request.NextCheck?.ToUnixTimeSeconds(), ["lastCheckedAt"] = request.LastChecked?.ToUnixTimeSeconds(),
        ["lastError"] = request.LastError, ["checksWithoutChanges"] = request.Quiet,
    };

    /// <summary>Marks the request deleted (kept for sync) with its links to cases.</summary>
    public async Task RemoveRequestAsync(Guid id, CancellationToken cancellationToken)
    {
        // The request and its links are deleted in one write, and the links are looked up inside
        // the same transaction.
        await WriteAsync(async (connection, transaction, token) =>
        {
            await LocalRows.SoftDeleteAsync(connection, transaction, "MONITORING_REQUEST_DATA", RowKind.Root, id.ToString(), null, token);
            foreach (var guid in await LocalRows.QueryAsync(connection, transaction,
                         "SELECT guid FROM MONITORING_REQUEST_CASE_RELATION WHERE monitoringRequestGuid = $request AND COALESCE(isDeleted, 0) = 0;",
                         row => row.Str("guid"), token, ("$request", id.ToString())))
                await LocalRows.SoftDeleteAsync(connection, transaction, "MONITORING_REQUEST_CASE_RELATION", RowKind.Root, guid, null, token);
        }, cancellationToken).ConfigureAwait(false);
        // The cases themselves stay, even when no request links to them any more.
        lock (_gate)
        {
            _requests.RemoveAll(item => item.Id == id);
            _relations.RemoveAll(item => item.Request == id);
        }
        Raise();
    }

    /// <summary>Records the CRM case made from a found court case.</summary>
    public async Task LinkCrmCaseAsync(Guid monitoringCaseId, Guid crmCaseGuid)
    {
        // Only the case row's caseGuid column changes. The default token means the caller cannot
        // cancel this write.
        await WriteAsync((connection, transaction, token) => LocalRows.UpdateAsync(connection, transaction, "MONITORING_CASE_DATA", RowKind.Root,
            monitoringCaseId.ToString(), new Dictionary<string, object?> { ["caseGuid"] = crmCaseGuid.ToString() }, null, token), default).ConfigureAwait(false);
        lock (_gate)
        {
            // The matching case is replaced by a copy carrying the new CRM guid; every other case
            // is kept as it is.
            _cases = _cases.Select(item => item.Id == monitoringCaseId ? Copy(item, caseGuid: crmCaseGuid) : item).ToList();
            // Cleared because the index is built from CRM links, which just changed.
            _index = null;
        }
        Raise();
    }

    public Task SetPausedAsync(bool paused)
    {
        // Settings are reloaded from disk so that other values changed elsewhere are kept; only
        // Paused is overwritten. The work is synchronous, and the returned task has already
        // completed.
        var settings = MonitoringSettings.Load();
        settings.Paused = paused;
        settings.Save();
        _settings = settings;
        Raise();
        return Task.CompletedTask;
    }

    /// <summary>Checks every active request now.</summary>
    public Task<MonitoringRunSummary> RunAllAsync(CancellationToken cancellationToken)
    {
        List<Guid> ids;
        // Inactive requests are skipped. The interval is ignored here, so active requests without
        // a schedule are checked too.
        lock (_gate) ids = _requests.Where(item => item.IsActive).Select(item => item.Id).ToList();
        return RunAsync(ids, cancellationToken);
    }

    /// <summary>Checks one request now; false when the court returned no card.</summary>
    public async Task<bool> RunRequestAsync(Guid requestId, CancellationToken cancellationToken)
    {
        // An unknown id throws before any run starts.
        lock (_gate)
            if (_requests.All(item => item.Id != requestId)) throw new InvalidOperationException("Запрос не найден: возможно, он удалён.");
        // True when the run had no failed check. It also throws when another run is active, and
        // returns true when the request was deleted before the run reached it.
        return (await RunAsync([requestId], cancellationToken).ConfigureAwait(false)).Failed == 0;
    }

    /// <summary>Stops the current run; the requests it had not reached wait for their next turn.</summary>
    public async Task CancelCurrentRunAsync()
    {
        List<Guid> pending;
        lock (_gate)
        {
            // With no run in progress there is nothing to cancel or reschedule.
            if (_run is null) return;
            IsAbortRequested = true;
            // A fetch in progress is abandoned without writing anything. A check already inside
            // its write finishes, because that write ignores cancellation.
            _run.Cancel();
            // Copied under the same lock as the cancel, so the set of unreached requests is fixed.
            pending = _pending.ToList();
        }
        Raise();
        var now = DateTimeOffset.UtcNow;
        foreach (var id in pending)
        {
            Request? request;
            lock (_gate) request = _requests.FirstOrDefault(item => item.Id == id);
            if (request is null) continue;
            // Each unreached request moves one full interval ahead instead of keeping its old due
            // time, so a cancelled scheduled run does not restart on the next tick. Example: a
            // 60-minute request cancelled at time t becomes due at t + 60 minutes.
            request.NextCheck = request.IsActive && request.Interval > 0 ? now.AddMinutes(request.Interval) : null;
            // Written one request at a time, with writes that cannot be cancelled.
            await WriteAsync((connection, transaction, token) => LocalRows.UpdateAsync(connection, transaction, "MONITORING_REQUEST_DATA", RowKind.Root,
                id.ToString(), new Dictionary<string, object?> { ["nextCheckAt"] = request.NextCheck?.ToUnixTimeSeconds() }, null, token), default).ConfigureAwait(false);
        }
    }

    /// <summary>Runs the action while no monitoring write touches the database.</summary>
    public async Task<T> WithExclusiveDatabaseAsync<T>(string path, Func<Task<T>> action, CancellationToken cancellationToken)
    {
        // Holds the same semaphore as LoadAsync and WriteAsync. The action must not call methods
        // of this class that write, because it would then wait on itself.
        await _database.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await action().ConfigureAwait(false);
        }
        finally
        {
            _database.Release();
        }
    }

    public void Dispose()
    {
        // Stops further ticks and cancels any run in progress.
        _timer?.Dispose();
        _timer = null;
        lock (_gate) _run?.Cancel();
    }

    internal async Task TickAsync()
    {
        // Only one tick proceeds at a time; an overlapping callback returns immediately.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            // Skips when paused, when a run is already going, when the workspace operation gate is
            // open, or when the loaded data comes from another file than the one now open.
            if (IsPaused || IsChecking || WorkspaceOperationGate.IsOpen || _path != LocalWorkspace.Current.FilePath) return;
            var now = DateTimeOffset.UtcNow;
            List<Guid> due;
            // A request with a null NextCheck is never due, because a lifted comparison with null
            // is false.
            lock (_gate) due = _requests.Where(item => item.IsActive && item.Interval > 0 && item.NextCheck <= now).Select(item => item.Id).ToList();
            // No token is passed, so only CancelCurrentRunAsync or Dispose can stop a scheduled
            // run. If a manual run starts in the meantime, RunAsync throws and the catch below
            // absorbs it.
            if (due.Count > 0) await RunAsync(due, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A scheduled run reports through the requests' errors and events.
        }
        finally
        {
            Interlocked.Exchange(ref _ticking, 0);
        }
    }

    private async Task<MonitoringRunSummary> RunAsync(IReadOnlyList<Guid> ids, CancellationToken cancellationToken)
    {
        CancellationTokenSource run;
        lock (_gate)
        {
            // One run at a time; a second caller gets this exception.
            if (_run is not null) throw new InvalidOperationException("Проверка уже выполняется.");
            // Linked to the caller's token, so either the caller or CancelCurrentRunAsync stops
            // the run.
            _run = run = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _pending = ids.ToList();
            IsChecking = true;
        }
        Raise();
        int checkedCount = 0, changed = 0, failed = 0;
        try
        {
            foreach (var id in ids)
            {
                // Checked before each request. The exception leaves through the finally block, so
                // callers see a cancelled task rather than a summary.
                run.Token.ThrowIfCancellationRequested();
                Request? request;
                lock (_gate)
                {
                    _pending.Remove(id);
                    request = _requests.FirstOrDefault(item => item.Id == id);
                }
                // Requests deleted after the run started are skipped and not counted.
                if (request is null) continue;
                var outcome = await CheckAsync(request, run.Token).ConfigureAwait(false);
                checkedCount++;
                // A null outcome counts only as checked. Example: three requests that end changed,
                // failed and quiet give Checked 3, Changed 1, Failed 1.
                if (outcome == false) failed++;
                else if (outcome == true) changed++;
            }
            return new MonitoringRunSummary { Checked = checkedCount, Changed = changed, Failed = failed };
        }
        finally
        {
            // Runs even on cancellation or failure, so a new run can always start afterwards.
            lock (_gate)
            {
                _run = null;
                _pending = [];
                IsChecking = false;
                IsAbortRequested = false;
            }
            run.Dispose();
            Raise();
        }
    }

    /// <summary>One check: true when a card changed, null when nothing changed, false on failure.</summary>
    private async Task<bool?> CheckAsync(Request request, CancellationToken cancellationToken)
    {
        // The path is fixed at the start, so this check's write goes to the file the data came
        // from.
        var path = _path ?? LocalWorkspace.Current.FilePath;
        var started = DateTimeOffset.UtcNow;
        // Set on the shared object, so ToPublic shows the request as running.
        request.IsRunning = true;
        Raise();
        bool? outcome = null;
        string? error = null;
        List<MonitoringCaseSnapshot> cards = [];
        try
        {
            cards = await FetchAsync(request, cancellationToken).ConfigureAwait(false);
            // A page that yields no card counts as a failure with a message, just like a network
            // error.
            if (cards.Count == 0) error = "Суд не вернул карточку дела.";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only this check's own cancellation lands here. The request is not written, so its
            // LastChecked and NextCheck stay as they were.
            request.IsRunning = false;
            Raise();
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
        {
            // Any other exception type leaves CheckAsync without writing anything and ends the
            // whole run.
            error = "Сайт суда недоступен: " + ex.Message;
        }

        var events = new List<LocalMonitoringEvent>();
        // Cards, events, request fields and the run row go into one write. CancellationToken.None
        // lets a cancel that arrives after the fetch still record the result.
        await WriteAsync(async (connection, transaction, token) =>
        {
            var now = DateTimeOffset.UtcNow;
            // outcome becomes true only when an existing case changed. A first snapshot returns
            // false from SaveCardAsync, so a check that only finds new cases ends with a null
            // outcome.
            foreach (var card in cards)
                if (await SaveCardAsync(connection, transaction, request, card, events, token)) outcome = true;
            // On failure, an Error event is labelled with the last known case. On a success after
            // a failure, a Recovered event quotes the old error and uses the first card; that card
            // exists because an empty result sets error.
            if (error is not null)
            {
                outcome = false;
                var last = LastSnapshot(request);
                events.Add(await AddEventAsync(connection, transaction, request, null, MonitoringEventKind.Error, "Проверка не удалась", error, null,
                    last?.CaseNumber ?? "", last?.CourtName ?? "", request.Url, token));
            }
            else if (request.LastError is not null)
                events.Add(await AddEventAsync(connection, transaction, request, null, MonitoringEventKind.Recovered, "Проверка снова работает",
                    "Карточка дела снова получена.", request.LastError, cards[0].CaseNumber, cards[0].CourtName, cards[0].SourceUrl, token));
            // Clearing the error on success means the next failure is reported as an Error event
            // again, and the success after that as a recovery.
            request.LastError = error;
            request.LastChecked = now;
            // The next check is counted from the end of this one. A request without a schedule
            // stays unscheduled.
            request.NextCheck = request.IsActive && request.Interval > 0 ? now.AddMinutes(request.Interval) : null;
            // Example: Quiet 4 becomes 5 after a check with no change, 0 after a change, and stays
            // 4 after a failure.
            request.Quiet = outcome == null ? request.Quiet + 1 : outcome == true ? 0 : request.Quiet;
            // An untitled request takes its title from the first card's case number.
            if (string.IsNullOrWhiteSpace(request.Title) && cards.Count > 0) request.Title = "Дело № " + cards[0].CaseNumber;
            await LocalRows.UpdateAsync(connection, transaction, "MONITORING_REQUEST_DATA", RowKind.Root, request.Id.ToString(), RequestValues(request), null, token);
            // One run row per check: status 0 on success, 1 on failure, with source "local".
            await LocalRows.InsertAsync(connection, transaction, "MONITORING_RUN", RowKind.Root, new Dictionary<string, object?>
            {
                ["guid"] = Guid.NewGuid().ToString(), ["monitoringRequestGuid"] = request.Id.ToString(), ["source"] = "local",
                ["startedAt"] = started.ToUnixTimeSeconds(), ["finishedAt"] = now.ToUnixTimeSeconds(), ["status"] = error is null ? 0 : 1, ["errorMessage"] = error,
            }, null, token);
        }, CancellationToken.None, path).ConfigureAwait(false);
        request.IsRunning = false;
        lock (_gate)
        {
            // This check's events go to the front, newest first, and the list is capped at the
            // same 500 that LoadAsync reads.
            _events.InsertRange(0, events.OrderByDescending(item => item.OccurredAt));
            if (_events.Count > 500) _events.RemoveRange(500, _events.Count - 500);
            // Cleared because SaveCardAsync may have added or replaced cases.
            _index = null;
        }
        Raise();
        return outcome;
    }

    /// <summary>Keeps a card: the case, its link to the request, a snapshot and the event; true when it changed.</summary>
    private async Task<bool> SaveCardAsync(SqliteConnection connection, SqliteTransaction transaction, Request request, MonitoringCaseSnapshot card,
        List<LocalMonitoringEvent> events, CancellationToken token)
    {
        LocalMonitoringCase? known;
        // A card is matched to a known case first by UID, then by case number, both
        // case-insensitive. Empty values never match, so a card with neither creates a new case
        // every time.
        lock (_gate)
            known = _cases.FirstOrDefault(item => card.Uid.Length > 0 && string.Equals(item.CaseUin, card.Uid, StringComparison.OrdinalIgnoreCase))
                    ?? _cases.FirstOrDefault(item => card.CaseNumber.Length > 0 && string.Equals(item.CaseNum, card.CaseNumber, StringComparison.OrdinalIgnoreCase));
        var id = known?.Id ?? Guid.NewGuid();
        var previous = known?.Snapshot;
        // A new case has no differences, so a first snapshot never counts as changed.
        var differences = previous is null ? [] : card.Differences(previous);
        var changed = differences.Count > 0;
        // hasChanges reflects only this check, so a later quiet check clears it.
        var values = new Dictionary<string, object?>
        {
            ["caseUin"] = card.Uid, ["caseNum"] = card.CaseNumber, ["courtName"] = card.CourtName, ["title"] = card.Title, ["status"] = card.Status,
            ["judge"] = card.Judge, ["nextHearing"] = card.NextHearing, ["participants"] = string.Join("; ", card.Participants),
            ["sourceUrl"] = card.SourceUrl, ["hasChanges"] = changed ? 1 : 0,
        };
        if (known is null)
        {
            values["guid"] = id.ToString();
            await LocalRows.InsertAsync(connection, transaction, "MONITORING_CASE_DATA", RowKind.Root, values, null, token);
        }
        else await LocalRows.UpdateAsync(connection, transaction, "MONITORING_CASE_DATA", RowKind.Root, id.ToString(), values, null, token);
        bool related;
        // Each case–request pair is linked only once; the in-memory list is updated right after
        // the insert.
        lock (_gate) related = _relations.Contains((id, request.Id));
        if (!related)
        {
            await LocalRows.InsertAsync(connection, transaction, "MONITORING_REQUEST_CASE_RELATION", RowKind.Root, new Dictionary<string, object?>
            {
                ["guid"] = Guid.NewGuid().ToString(), ["monitoringCaseGuid"] = id.ToString(), ["monitoringRequestGuid"] = request.Id.ToString(), ["isBroken"] = 0,
            }, null, token);
            lock (_gate) _relations.Add((id, request.Id));
        }
        // A snapshot and an event are stored only on first sight or on a change; a quiet check
        // writes neither.
        if (previous is null || changed)
        {
            // Numbers continue per case from the highest existing track, failure tracks included,
            // starting at 1. Example: a case with tracks 1–3 gets track 4.
            var number = Convert.ToInt64(await LocalRows.ScalarAsync(connection, transaction,
                "SELECT COALESCE(MAX(trackShotNumber), 0) FROM MONITORING_CASE_TRACKS WHERE monitoringCaseGuid = $case;", token, ("$case", id.ToString())) ?? 0L);
            await LocalRows.InsertAsync(connection, transaction, "MONITORING_CASE_TRACKS", RowKind.Root, new Dictionary<string, object?>
            {
                ["guid"] = Guid.NewGuid().ToString(), ["monitoringCaseGuid"] = id.ToString(), ["trackShot"] = card.ToJson(), ["trackIsFailure"] = 0,
                ["trackPriorShot"] = previous?.ToJson(), ["trackShotNumber"] = number + 1, ["haveChanges"] = changed ? 1 : 0, ["isProcessed"] = 0,
            }, null, token);
            // An Initial event reads "court: status", with stray spaces and colons trimmed; an
            // empty status leaves just the court name. A Changed event takes its title from the
            // first difference, lists every difference title in its description, and puts the
            // details one per line.
            events.Add(previous is null
                ? await AddEventAsync(connection, transaction, request, id, MonitoringEventKind.Initial, "Первый снимок карточки",
                    $"{card.CourtName}: {card.Status}".Trim(' ', ':'), null, card.CaseNumber, card.CourtName, card.SourceUrl, token)
                : await AddEventAsync(connection, transaction, request, id, MonitoringEventKind.Changed, differences[0].Title,
                    string.Join("; ", differences.Select(item => item.Title)), string.Join("\n", differences.Select(item => item.Detail)), card.CaseNumber, card.CourtName, card.SourceUrl, token));
        }
        // The new object keeps the CRM link of the case it replaces. UpdatedAt is the time of this
        // save even when nothing changed.
        var updated = new LocalMonitoringCase
        {
            Id = id, CaseNum = card.CaseNumber, CaseUin = card.Uid, CaseGuid = known?.CaseGuid, CourtName = card.CourtName, Title = card.Title,
            Status = card.Status, Judge = card.Judge, NextHearing = card.NextHearing, Participants = string.Join("; ", card.Participants),
            SourceUrl = card.SourceUrl, UpdatedAt = DateTimeOffset.UtcNow, HasChanges = changed, Snapshot = card,
        };
        lock (_gate)
        {
            _cases.RemoveAll(item => item.Id == id);
            _cases.Add(updated);
        }
        return changed;
    }

    /// <summary>
    /// The kind is stored as the lower-case enum name, which LoadAsync maps back. caseId is null
    /// for request-level error and recovery events.
    /// </summary>
    private static async Task<LocalMonitoringEvent> AddEventAsync(SqliteConnection connection, SqliteTransaction transaction, Request request, Guid? caseId,
        MonitoringEventKind kind, string title, string description, string? details, string caseNumber, string courtName, string sourceUrl,
        CancellationToken token)
    {
        var item = new LocalMonitoringEvent
        {
            Id = Guid.NewGuid(), Kind = kind, OccurredAt = DateTimeOffset.UtcNow, CaseNumber = caseNumber, CourtName = courtName,
            Title = title, Description = description, Details = details, SourceUrl = sourceUrl,
        };
        await LocalRows.InsertAsync(connection, transaction, "MONITORING_EVENT", RowKind.Root, new Dictionary<string, object?>
        {
            ["guid"] = item.Id.ToString(), ["monitoringRequestGuid"] = request.Id.ToString(), ["monitoringCaseGuid"] = caseId?.ToString(),
            ["kind"] = kind.ToString().ToLowerInvariant(), ["detail"] = details, ["occurredAt"] = item.OccurredAt.ToUnixTimeSeconds(),
            ["title"] = title, ["description"] = description, ["caseNumber"] = caseNumber, ["courtName"] = courtName, ["sourceUrl"] = sourceUrl,
        }, null, token);
        return item;
    }

    private async Task<List<MonitoringCaseSnapshot>> FetchAsync(Request request, CancellationToken cancellationToken)
    {
        switch (request.Kind)
        {
            case MonitoringRequestKind.DirectUrl:
                // One card, or none when the page yields none.
                var card = await ReadCardAsync(new Uri(request.DirectUrl!), cancellationToken).ConfigureAwait(false);
                return card is null ? [] : [card];
            case MonitoringRequestKind.Uid:
                Exception? failure = null;
                // Hosts are tried in order and the first exact UID match wins. A UID starting with
                // 77 tries four hosts; any other tries the nine numbered cassation hosts and then
                // one more, ten in all.
                foreach (var host in UidHosts(request.Uid!))
                {
                    try
                    {
                        var found = await SearchAsync(new Uri(host + "search?uid=" + Uri.EscapeDataString(request.Uid!)), 1, cancellationToken).ConfigureAwait(false);
                        var match = found.FirstOrDefault(item => string.Equals(item.Uid, request.Uid, StringComparison.OrdinalIgnoreCase));
                        // Only HTTP failures are remembered; other exceptions, such as timeouts,
                        // propagate at once and stop the remaining hosts.
                        if (match is not null) return [match];
                    }
                    catch (HttpRequestException ex) { failure = ex; }
                }
                // When no host matched, a network failure outranks "not found", and only the last
                // failure is rethrown.
                if (failure is not null) throw failure;
                return [];
            default:
                // A parameter search reads up to 20 cards.
                return await SearchAsync(SearchUrl(request), 20, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>A search page: a card itself, or result links whose cards are read.</summary>
    private async Task<List<MonitoringCaseSnapshot>> SearchAsync(Uri page, int limit, CancellationToken cancellationToken)
    {
        var html = await GetAsync(page, cancellationToken).ConfigureAwait(false);
        // A page that is itself a card gives just that card. Otherwise up to limit result links
        // are read, and links whose page yields no card are skipped.
        if (CourtCardReader.Read(html, page) is { } direct) return [direct];
        var cards = new List<MonitoringCaseSnapshot>();
        foreach (var link in CourtCardReader.CardLinks(html, page).Take(limit))
            if (await ReadCardAsync(link, cancellationToken).ConfigureAwait(false) is { } card) cards.Add(card);
        return cards;
    }

    private async Task<MonitoringCaseSnapshot?> ReadCardAsync(Uri card, CancellationToken cancellationToken) =>
        CourtCardReader.Read(await GetAsync(card, cancellationToken).ConfigureAwait(false), card);

    private async Task<string> GetAsync(Uri address, CancellationToken cancellationToken)
    {
        // Settings are loaded for each page, so a changed route takes effect without a reload;
        // every address passes through Route before sending.
        using var response = await _http.GetAsync(MonitoringSettings.Load().Route(address), cancellationToken).ConfigureAwait(false);
        // A 404 becomes an empty page instead of an HTTP error. Any other unsuccessful status
        // throws HttpRequestException.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return "";
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Moscow UIDs (77…) go to the Moscow courts, the 2nd cassation court and the Supreme Court; others to the nine cassation courts and the Supreme Court.</summary>
    private static IReadOnlyList<string> UidHosts(string uid) => uid.StartsWith("77", StringComparison.Ordinal)
        ? ["https://mos-gorsud.ru/", "https://mos-sud.ru/", "https://2kas.sudrf.ru/", "https://vsrf.ru/"]
        : [.. Enumerable.Range(1, 9).Select(n => $"https://{n}kas.sudrf.ru/"), "https://vsrf.ru/"];

    /// <summary>
    /// Blank filters are left out and values are escaped. Example: a court address with the path
    /// /rs/court-1/ and case type 2 gives court=rs%2Fcourt-1&amp;caseType=2; dates use dd.MM.yyyy
    /// in the invariant culture.
    /// </summary>
    private static Uri SearchUrl(Request request)
    {
        var query = new List<string>();
        void Add(string name, string? value) { if (!string.IsNullOrWhiteSpace(value)) query.Add(name + "=" + Uri.EscapeDataString(value)); }
        Add("participant", request.Person);
        Add("courtName", request.CourtName);
        Add("court", request.CourtUrl is not null && Uri.TryCreate(request.CourtUrl, UriKind.Absolute, out var court) ? court.AbsolutePath.Trim('/') : null);
        Add("dateFrom", request.DateStart?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));
        Add("dateTo", request.DateStop?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));
        Add("caseType", request.CaseType?.ToString(CultureInfo.InvariantCulture));
        return new Uri("https://mos-gorsud.ru/search?" + string.Join("&", query));
    }

    /// <summary>
    /// Every monitoring write goes through here: the semaphore first, then one LocalRows.WriteAsync
    /// call around work. The true result only fits the generic signature.
    /// </summary>
    private async Task WriteAsync(Func<SqliteConnection, SqliteTransaction, CancellationToken, Task> work, CancellationToken cancellationToken, string? path = null)
    {
        path ??= _path ?? LocalWorkspace.Current.FilePath;
        await _database.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await LocalRows.WriteAsync(path, async (connection, transaction, token) =>
            {
                await work(connection, transaction, token).ConfigureAwait(false);
                return true;
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _database.Release();
        }
    }

    /// <summary>
    /// Copies every field except CaseGuid, which takes the given value.
    /// </summary>
    private static LocalMonitoringCase Copy(LocalMonitoringCase item, Guid? caseGuid) => new()
    {
        Id = item.Id, CaseNum = item.CaseNum, CaseUin = item.CaseUin, CaseGuid = caseGuid, CourtName = item.CourtName, Title = item.Title,
        Status = item.Status, Judge = item.Judge, NextHearing = item.NextHearing, Participants = item.Participants, SourceUrl = item.SourceUrl,
        UpdatedAt = item.UpdatedAt, HasChanges = item.HasChanges, Snapshot = item.Snapshot,
    };

    /// <summary>
    /// Called only outside _gate, so handlers may call the getters without deadlocking. It runs
    /// synchronously on the calling thread, which can be a timer thread.
    /// </summary>
    private void Raise() => StateChanged?.Invoke(this, EventArgs.Empty);
}

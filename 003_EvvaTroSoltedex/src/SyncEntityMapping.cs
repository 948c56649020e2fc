/*
 * Declares, as static data, how each synchronized resource's server keys line up with columns of a
 * local table, each field tagged with a value kind and optional flags. For(SyncResource) is the
 * entry point: it picks one root mapping, whose Fields describe the row and whose Children
 * describe nested server sets stored in their own tables, each linked to its parent by
 * ParentColumn. Ten roots are static readonly fields built once. Case, Task and the six finance
 * mappings are expression-bodied properties that build a fresh object on every read. The finance
 * mappings are assembled by small factory helpers that append a shared set of audit fields, which
 * keeps the deep agreement tree compact.
 */
using System;
using System.Collections.Generic;

namespace EvvaTro.Soltedex;

/// <summary>
/// One instance describes one local table. Every property is get/init, so a mapping cannot be
/// reassigned after its object initializer runs.
/// </summary>
public sealed class SyncEntityMapping
{
    /// <summary>
    /// Person has a writeOnly note key and also an OwnedNote whose Column is the same notes column,
    /// so two entries in this mapping target that column. created and updated each list two server
    /// key names for one column via Any. accessNum is local-only here, whereas Case and Task map
    /// access_num as a field.
    /// </summary>
    public static readonly SyncEntityMapping Person = new()
    {
        Table = "PERSON_DATA",
        Fields = new SyncFieldMap[]
        {
            F("type_num", "typeNum", SyncFieldKind.Integer),
            F("full_name", "fullName", SyncFieldKind.Text, readOnly: true),
            F("last_name", "lastName", SyncFieldKind.Text),
            F("first_name", "firstName", SyncFieldKind.Text),
            F("second_name", "secondName", SyncFieldKind.Text),
            F("public_name", "publicName", SyncFieldKind.Text),
            F("inn", "inn", SyncFieldKind.Text),
            F("ogrn", "ogrn", SyncFieldKind.Text),
            F("birth_date", "birthDate", SyncFieldKind.DateText),
            F("avatar_url", "avatarURL", SyncFieldKind.Text, readOnly: true),
            Any(["created", "created_at"], "created", SyncFieldKind.UnixTime, readOnly: true),
            Any(["updated", "updated_at"], "updated", SyncFieldKind.UnixTime, readOnly: true),
            F("created_by", "createdBy", SyncFieldKind.Reference, readOnly: true),
            F("updated_by", "updatedBy", SyncFieldKind.Reference, readOnly: true),
            F("note", "notes", SyncFieldKind.Text, writeOnly: true),
            F("is_deleted", "isDeleted", SyncFieldKind.Boolean),
            F("usn", "usn", SyncFieldKind.Integer, readOnly: true)
        },
        OwnedNote = new SyncOwnedNote
        {
            ServerKey = "notes", OwnerKey = "owner_guid", TextKey = "notes", Column = "notes"
        },
        LocalOnlyColumns = ["formName", "importDate", "accessNum", "isChanged", "denySync"]
    };

    /// <summary>
    /// Unlike Person, the deletion flag lists two server names, deleted and is_deleted, for
    /// isDeleted. notes is a plain Text field with neither readOnly nor writeOnly set, and there is
    /// no OwnedNote.
    /// </summary>
    public static readonly SyncEntityMapping Deadline = new()
    {
        Table = "CASE_DEADLINE",
        Fields = new SyncFieldMap[]
        {
            F("case_guid", "caseGuid", SyncFieldKind.Reference),
            F("deadline_type_code", "deadlineTypeCode", SyncFieldKind.Text),
            F("title", "title", SyncFieldKind.Text),
            F("label", "label", SyncFieldKind.Text, readOnly: true),
            F("due_date", "dueDate", SyncFieldKind.DateText),
            F("side", "side", SyncFieldKind.Text),
            F("severity", "severity", SyncFieldKind.Text),
            F("status", "status", SyncFieldKind.Text),
            F("source_event_guid", "sourceEventGuid", SyncFieldKind.Reference),
            F("responsible_guid", "responsibleGuid", SyncFieldKind.Reference),
            F("notes", "notes", SyncFieldKind.Text),
            F("is_auto", "isAuto", SyncFieldKind.Boolean, readOnly: true),
            Any(["created", "created_at"], "created", SyncFieldKind.UnixTime, readOnly: true),
            Any(["updated", "updated_at"], "updated", SyncFieldKind.UnixTime, readOnly: true),
            Any(["deleted", "is_deleted"], "isDeleted", SyncFieldKind.Boolean),
            F("usn", "usn", SyncFieldKind.Integer, readOnly: true)
        },
        LocalOnlyColumns = ["isChanged", "denySync"]
    };

    /// <summary>
    /// No field here carries the readOnly flag, not even created, updated or usn, which Person,
    /// Deadline and Authority mark read-only. case_guid and task_guid use the Text kind, while the
    /// author column is a Reference taking author_guid or author.
    /// </summary>
    public static readonly SyncEntityMapping TimeEntry = new()
    {
        Table = "TIME_ENTRY",
        Fields = new SyncFieldMap[]
        {
            F("entry_date", "entryDate", SyncFieldKind.DateText),
            F("duration_min", "durationMin", SyncFieldKind.Integer),
            F("billable", "billable", SyncFieldKind.Boolean),
            F("activity_code", "activityCode", SyncFieldKind.Text),
            F("description", "description", SyncFieldKind.Text),
            Any(["author_guid", "author"], "authorGuid", SyncFieldKind.Reference),
            F("case_guid", "caseGuid", SyncFieldKind.Text),
            F("task_guid", "taskGuid", SyncFieldKind.Text),
            Any(["created", "created_at"], "created", SyncFieldKind.UnixTime),
            Any(["updated", "updated_at"], "updated", SyncFieldKind.UnixTime),
            F("is_deleted", "isDeleted", SyncFieldKind.Boolean),
            F("usn", "usn", SyncFieldKind.Integer)
        },
        LocalOnlyColumns = ["isChanged", "denySync"]
    };

    /// <summary>
    /// Three fields use the Json kind: powers, case_refs and task_refs. Issue date and status each
    /// list two server key names that feed a single column.
    /// </summary>
    public static readonly SyncEntityMapping Authority = new()
    {
        Table = "AUTHORITY_DATA",
        Fields = new SyncFieldMap[]
        {
            F("kind", "kind", SyncFieldKind.Text),
            F("number", "number", SyncFieldKind.Text),
            Any(["issued_on", "issue_date"], "issueDate", SyncFieldKind.DateText),
            F("expiry_date", "expiryDate", SyncFieldKind.DateText),
            Any(["lifecycle", "status"], "status", SyncFieldKind.Text),
            F("powers", "powers", SyncFieldKind.Json),
            F("case_refs", "caseRefs", SyncFieldKind.Json),
            F("task_refs", "taskRefs", SyncFieldKind.Json),
            Any(["created", "created_at"], "created", SyncFieldKind.UnixTime, readOnly: true),
            Any(["updated", "updated_at"], "updated", SyncFieldKind.UnixTime, readOnly: true),
            F("is_deleted", "isDeleted", SyncFieldKind.Boolean),
            F("usn", "usn", SyncFieldKind.Integer, readOnly: true)
        },
        LocalOnlyColumns = ["isChanged", "denySync"]
    };

    /// <summary>
    /// Same shape as the other simple monitoring roots: no readOnly flags, created and updated with
    /// two key names each, and is_deleted and usn last.
    /// </summary>
    public static readonly SyncEntityMapping MonitoringRequest = new()
    {
        Table = "MONITORING_REQUEST_DATA",
        Fields = new SyncFieldMap[]
        {
            F("title", "title", SyncFieldKind.Text),
            F("uri", "uri", SyncFieldKind.Text),
            F("filter_person", "filterPerson", SyncFieldKind.Text),
            F("filter_uid", "filterUID", SyncFieldKind.Text),
            Any(["created", "created_at"], "created", SyncFieldKind.UnixTime),
            Any(["updated", "updated_at"], "updated", SyncFieldKind.UnixTime),
            F("is_deleted", "isDeleted", SyncFieldKind.Boolean),
            F("usn", "usn", SyncFieldKind.Integer)
        },
        LocalOnlyColumns = ["isChanged", "denySync"]
    };

    /// <summary>
    /// case_guid is mapped with the Text kind here, not Reference as in Deadline.
    /// </summary>
    public static readonly SyncEntityMapping MonitoringCase = new()
    {
        Table = "MONITORING_CASE_DATA",
        Fields = new SyncFieldMap[]
        {
            F("case_uin", "caseUin", SyncFieldKind.Text),
            F("case_num", "caseNum", SyncFieldKind.Text),
            F("case_guid", "caseGuid", SyncFieldKind.Text),
            F("court_name", "courtName", SyncFieldKind.Text),
            Any(["created", "created_at"], "created", SyncFieldKind.UnixTime),
            Any(["updated", "updated_at"], "updated", SyncFieldKind.UnixTime),
            F("is_deleted", "isDeleted", SyncFieldKind.Boolean),
            F("usn", "usn", SyncFieldKind.Integer)
        },
        LocalOnlyColumns = ["isChanged", "denySync"]
    };

    /// <summary>
    /// Link row between a monitoring case and a monitoring request. Both references accept the bare
    /// key or its _guid form. The row has no created or updated fields.
    /// </summary>
    public static readonly SyncEntityMapping MonitoringRelation = new()
    {
        Table = "MONITORING_REQUEST_CASE_RELATION",
        Fields = new SyncFieldMap[]
        {
            Any(["monitoring_case", "monitoring_case_guid"], "monitoringCaseGuid", SyncFieldKind.Reference),
            Any(["monitoring_request", "monitoring_request_guid"], "monitoringRequestGuid", SyncFieldKind.Reference),
            F("is_broken", "isBroken", SyncFieldKind.Boolean),
            F("is_deleted", "isDeleted", SyncFieldKind.Boolean),
            F("usn", "usn", SyncFieldKind.Integer)
        },
        LocalOnlyColumns = ["isChanged", "denySync"]
    };

    /// <summary>
    /// started_at and finished_at use the Integer kind rather than the UnixTime kind used for
    /// created and updated elsewhere, so they get the same kind handling as any other integer.
    /// status is Integer too, while Deadline maps its status as Text.
    /// </summary>
    public static readonly SyncEntityMapping MonitoringRun = new()
    {
        Table = "MONITORING_RUN",
        Fields = new SyncFieldMap[]
        {
            Any(["monitoring_request", "monitoring_request_guid"], "monitoringRequestGuid", SyncFieldKind.Reference),
            F("source", "source", SyncFieldKind.Text),
            F("started_at", "startedAt", SyncFieldKind.Integer),
            F("finished_at", "finishedAt", SyncFieldKind.Integer),
            F("status", "status", SyncFieldKind.Integer),
            F("error_message", "errorMessage", SyncFieldKind.Text),
            F("is_deleted", "isDeleted", SyncFieldKind.Boolean),
            F("usn", "usn", SyncFieldKind.Integer)
        },
        LocalOnlyColumns = ["isChanged", "denySync"]
    };

    /// <summary>
    /// occurred_at is another Integer-kind timestamp. The request and case references both use the
    /// two-key form.
    /// </summary>
    public static readonly SyncEntityMapping MonitoringEvent = new()
    {
        Table = "MONITORING_EVENT",
        Fields = new SyncFieldMap[]
        {
            Any(["monitoring_request", "monitoring_request_guid"], "monitoringRequestGuid", SyncFieldKind.Reference),
            Any(["monitoring_case", "monitoring_case_guid"], "monitoringCaseGuid", SyncFieldKind.Reference),
            F("kind", "kind", SyncFieldKind.Text),
            F("detail", "detail", SyncFieldKind.Text),
            F("occurred_at", "occurredAt", SyncFieldKind.Integer),
            F("is_deleted", "isDeleted", SyncFieldKind.Boolean),
            F("usn", "usn", SyncFieldKind.Integer)
        },
        LocalOnlyColumns = ["isChanged", "denySync"]
    };

    /// <summary>
    /// The only root with neither an is_deleted nor a usn field. monitoring_case is writeOnly, and
    /// created maps from created_at alone rather than the created/created_at pair used by the other
    /// roots.
    /// </summary>
    public static readonly SyncEntityMapping MonitoringTrack = new()
    {
        Table = "MONITORING_CASE_TRACKS",
        Fields = new SyncFieldMap[]
        {
            F("monitoring_case", "monitoringCaseGuid", SyncFieldKind.Reference, writeOnly: true),
            F("track_shot", "trackShot", SyncFieldKind.Text),
            F("track_is_failure", "trackIsFailure", SyncFieldKind.Boolean),
            F("track_prior_shot", "trackPriorShot", SyncFieldKind.Text, readOnly: true),
            F("track_shot_number", "trackShotNumber", SyncFieldKind.Integer, readOnly: true),
            F("have_changes", "haveChanges", SyncFieldKind.Boolean, readOnly: true),
            F("is_processed", "isProcessed", SyncFieldKind.Boolean, readOnly: true),
            F("created_at", "created", SyncFieldKind.UnixTime, readOnly: true)
        },
        LocalOnlyColumns = ["isChanged", "denySync"]
    };

    /// <summary>
    /// ServerKey is the server-side name of this child set. ParentColumn names the CASE_PERSON
    /// column holding the owning case's guid, which is the same column the case_guid field maps
    /// into. available_to_person carries omitUntilAuthoritative, as access_num does on Case and
    /// Task. Like the other case children it has no usn, and its only local-only column is
    /// isChanged.
    /// </summary>
    public static readonly SyncChildMapping CasePersons = new()
    {
        Table = "CASE_PERSON",
        ServerKey = "case_persons",
        ParentColumn = "caseGuid",
        Fields = new SyncFieldMap[]
        {
            F("case_guid", "caseGuid", SyncFieldKind.Text),
            F("person_guid", "personGuid", SyncFieldKind.Reference),
            F("type_num", "typeNum", SyncFieldKind.Integer),
            F("type_name", "typeName", SyncFieldKind.Text),
            F("notes", "notes", SyncFieldKind.Text),
            F("available_to_person", "availableToPerson", SyncFieldKind.Integer, omitUntilAuthoritative: true),
            F("is_deleted", "isDeleted", SyncFieldKind.Boolean)
        },
        LocalOnlyColumns = ["isChanged"]
    };

    /// <summary>
    /// A stage's date range is held in two DateText columns, dateActBeg and dateActEnd.
    /// </summary>
    public static readonly SyncChildMapping CaseStages = new()
    {
        Table = "CASE_STAGE",
        ServerKey = "case_stages",
        ParentColumn = "caseGuid",
        Fields = new SyncFieldMap[]
        {
            F("case_guid", "caseGuid", SyncFieldKind.Text),
            F("stage_name", "stageName", SyncFieldKind.Text),
            F("number_in_court", "numberInCourt", SyncFieldKind.Text),
            F("date_act_beg", "dateActBeg", SyncFieldKind.DateText),
            F("date_act_end", "dateActEnd", SyncFieldKind.DateText),
            F("is_deleted", "isDeleted", SyncFieldKind.Boolean)
        },
        LocalOnlyColumns = ["isChanged"]
    };

    /// <summary>
    /// event_code is the only ReferenceCode field in this file. InlineReferences names the same
    /// event_code key together with REF_CASEEVENT and its code and value columns, tying that field
    /// to a lookup table. actual_date is readOnly while event_date is not.
    /// </summary>
    public static readonly SyncChildMapping CaseEvents = new()
    {
        Table = "CASE_EVENT",
        ServerKey = "case_events",
        ParentColumn = "caseGuid",
        Fields = new SyncFieldMap[]
        {
            F("case_guid", "caseGuid", SyncFieldKind.Text),
            F("event_code", "eventCode", SyncFieldKind.ReferenceCode),
            F("event_date", "eventDate", SyncFieldKind.DateText),
            F("notes", "notes", SyncFieldKind.Text),
            F("is_planned", "isPlanned", SyncFieldKind.Boolean),
            F("actual_date", "actualDate", SyncFieldKind.DateText, readOnly: true),
            F("outcome_code", "outcomeCode", SyncFieldKind.Text),
            F("is_deleted", "isDeleted", SyncFieldKind.Boolean)
        },
        InlineReferences = [new SyncInlineReference { ServerKey = "event_code", Table = "REF_CASEEVENT", CodeColumn = "code", ValueColumn = "value" }],
        LocalOnlyColumns = ["isChanged"]
    };

    /// <summary>
    /// debit and credit use the Real kind, the same kind as basicDebt and fineDebt on Case.
    /// </summary>
    public static readonly SyncChildMapping CaseDebts = new()
    {
        Table = "CASE_DEBT",
        ServerKey = "case_debts",
        ParentColumn = "caseGuid",
        Fields = new SyncFieldMap[]
        {
            F("case_guid", "caseGuid", SyncFieldKind.Text),
            F("date_act", "dateAct", SyncFieldKind.DateText),
            F("debit", "debit", SyncFieldKind.Real),
            F("credit", "credit", SyncFieldKind.Real),
            F("is_deleted", "isDeleted", SyncFieldKind.Boolean)
        },
        LocalOnlyColumns = ["isChanged"]
    };

    /// <summary>
    /// Mirrors CasePersons keyed by taskGuid, without a notes field.
    /// </summary>
    public static readonly SyncChildMapping TaskPersons = new()
    {
        Table = "TASK_PERSON",
        ServerKey = "task_persons",
        ParentColumn = "taskGuid",
        Fields = new SyncFieldMap[]
        {
            F("task_guid", "taskGuid", SyncFieldKind.Text),
            F("person_guid", "personGuid", SyncFieldKind.Reference),
            F("type_num", "typeNum", SyncFieldKind.Integer),
            F("type_name", "typeName", SyncFieldKind.Text),
            F("available_to_person", "availableToPerson", SyncFieldKind.Integer, omitUntilAuthoritative: true),
            F("is_deleted", "isDeleted", SyncFieldKind.Boolean)
        },
        LocalOnlyColumns = ["isChanged"]
    };

    /// <summary>
    /// Required, so an object initializer that omits it fails to compile. Holds the local table
    /// name.
    /// </summary>
    public required string Table { get; init; }
    /// <summary>
    /// Also required. Entries keep the order written in each initializer, and Finance and
    /// FinanceChild place the audit fields after the entity's own ones.
    /// </summary>
    public required IReadOnlyList<SyncFieldMap> Fields { get; init; }
    /// <summary>
    /// Null unless set. Person is the only mapping that sets it.
    /// </summary>
    public SyncOwnedNote OwnedNote { get; init; }
    /// <summary>
    /// Null unless set. Only Invoice and Act set one, through Finance's composition argument.
    /// </summary>
    public SyncDocumentComposition Composition { get; init; }

    /// <summary>
    /// Covers 18 resources. Person and the other readonly fields come back as the same instance on
    /// every call, while Case, Task and the finance properties return a new mapping each time, so
    /// reference comparison of results only holds for the former. Any other value, including an
    /// undefined enum cast, throws ArgumentOutOfRangeException.
    /// </summary>
    public static SyncEntityMapping For(SyncResource resource) => resource switch
    {
        SyncResource.Person => Person, SyncResource.Case => Case, SyncResource.Deadline => Deadline,
        SyncResource.Task => Task, SyncResource.Authority => Authority,
        SyncResource.TimeEntry => TimeEntry, SyncResource.MonitoringRequest => MonitoringRequest,
        SyncResource.MonitoringCase => MonitoringCase, SyncResource.MonitoringRelation => MonitoringRelation,
        SyncResource.MonitoringRun => MonitoringRun, SyncResource.MonitoringEvent => MonitoringEvent,
        SyncResource.MonitoringTrack => MonitoringTrack, SyncResource.Agreement => Agreement,
        SyncResource.Charge => Charge, SyncResource.Invoice => Invoice, SyncResource.Act => Act,
        SyncResource.Payment => Payment,
        SyncResource.Allocation => Allocation,
        _ => throw new ArgumentOutOfRangeException(nameof(resource))
    };

    /// <summary>
    /// Expression-bodied, so each read builds new arrays and a new mapping. Because it runs on
    /// access, the CasePersons, CaseStages, CaseEvents and CaseDebts fields it reads are already
    /// initialized. As a static readonly field placed above them, it would capture nulls, since
    /// static initializers run in textual order.
    /// </summary>
    public static SyncEntityMapping Case => new()
    {
        Table = "CASE_DATA",
        Fields = new SyncFieldMap[]
        {
            F("title", "title", SyncFieldKind.Text),
            F("description", "description", SyncFieldKind.Text),
            F("start", "start", SyncFieldKind.DateText),
            F("finish", "finish", SyncFieldKind.DateText),
            F("status_num", "statusNum", SyncFieldKind.Integer),
            F("code", "code", SyncFieldKind.Text),
            F("number_in_court", "numberInCourt", SyncFieldKind.Text),
            F("uid", "uid", SyncFieldKind.Text),
            F("link", "link", SyncFieldKind.Text),
            F("access_num", "accessNum", SyncFieldKind.Integer, omitUntilAuthoritative: true),
            F("basic_debt", "basicDebt", SyncFieldKind.Real),
            F("fine_debt", "fineDebt", SyncFieldKind.Real),
            F("attention", "attention", SyncFieldKind.Json, readOnly: true),
            Any(["created", "created_at"], "created", SyncFieldKind.UnixTime, readOnly: true),
            Any(["updated", "updated_at"], "updated", SyncFieldKind.UnixTime, readOnly: true),
            F("created_by", "createdBy", SyncFieldKind.Reference, readOnly: true),
            F("updated_by", "updatedBy", SyncFieldKind.Reference, readOnly: true),
            F("is_deleted", "isDeleted", SyncFieldKind.Boolean),
            F("usn", "usn", SyncFieldKind.Integer, readOnly: true)
        },
        Children = [CasePersons, CaseStages, CaseEvents, CaseDebts],
        LocalOnlyColumns = ["isPaymentLess", "isChanged", "denySync"]
    };

    /// <summary>
    /// The server's case_guid lands in the parentGuid column, while parentId stays local-only. The
    /// gtd_status column keeps the underscore spelling. TaskPersons is its only child.
    /// </summary>
    public static SyncEntityMapping Task => new()
    {
        Table = "TASK_DATA",
        Fields = new SyncFieldMap[]
        {
            F("caption", "caption", SyncFieldKind.Text), F("message", "message", SyncFieldKind.Text),
            F("start", "start", SyncFieldKind.DateText), F("finish", "finish", SyncFieldKind.DateText),
            F("task_complete", "taskComplete", SyncFieldKind.Integer), F("time_fact", "timeFact", SyncFieldKind.Real),
            F("task_status", "taskStatus", SyncFieldKind.Integer), F("case_guid", "parentGuid", SyncFieldKind.Text),
            F("access_num", "accessNum", SyncFieldKind.Integer, omitUntilAuthoritative: true),
            F("gtd_status", "gtd_status", SyncFieldKind.Text), F("code", "code", SyncFieldKind.Text),
            Any(["created", "created_at"], "created", SyncFieldKind.UnixTime, readOnly: true),
            Any(["updated", "updated_at"], "updated", SyncFieldKind.UnixTime, readOnly: true),
            F("created_by", "createdBy", SyncFieldKind.Reference, readOnly: true),
            F("updated_by", "updatedBy", SyncFieldKind.Reference, readOnly: true),
            F("is_deleted", "isDeleted", SyncFieldKind.Boolean),
            F("usn", "usn", SyncFieldKind.Integer, readOnly: true)
        },
        Children = [TaskPersons],
        LocalOnlyColumns = ["parentId", "moveToAct", "isChanged", "denySync"]
    };

    /// <summary>
    /// Builds a single-key field map. It is the only helper that can set writeOnly or
    /// omitUntilAuthoritative, so fields needing those flags must call F directly.
    /// </summary>
    private static SyncFieldMap F(string key, string column, SyncFieldKind kind, bool readOnly = false, bool writeOnly = false, bool omitUntilAuthoritative = false) => new(key, column, kind, readOnly, writeOnly, omitUntilAuthoritative);
    /// <summary>
    /// Takes several server keys for one column and always passes false for writeOnly and
    /// omitUntilAuthoritative. readOnly is the fourth parameter, which is why FinanceAudit can pass
    /// true positionally.
    /// </summary>
    private static SyncFieldMap Any(string[] keys, string column, SyncFieldKind kind, bool readOnly = false) => new(keys, column, kind, readOnly, false, false);
    /// <summary>
    /// T, N, R, D and B each fix one kind (Text, Integer, Reference, DateText and Boolean) and
    /// forward only readOnly to F. They keep the long finance field lists short.
    /// </summary>
    private static SyncFieldMap T(string key, string column, bool readOnly = false) => F(key, column, SyncFieldKind.Text, readOnly);
    private static SyncFieldMap N(string key, string column, bool readOnly = false) => F(key, column, SyncFieldKind.Integer, readOnly);
    private static SyncFieldMap R(string key, string column, bool readOnly = false) => F(key, column, SyncFieldKind.Reference, readOnly);
    private static SyncFieldMap D(string key, string column, bool readOnly = false) => F(key, column, SyncFieldKind.DateText, readOnly);
    private static SyncFieldMap B(string key, string column, bool readOnly = false) => F(key, column, SyncFieldKind.Boolean, readOnly);
    /// <summary>
    /// A property, so each use yields a fresh array of five fields. created and updated take two
    /// key names each and are read-only, created_by and updated_by are read-only references, and
    /// is_deleted carries no readOnly flag. Every finance root and child appends it.
    /// </summary>
    private static SyncFieldMap[] FinanceAudit => [
        Any(["created", "created_at"], "created", SyncFieldKind.UnixTime, true),
        Any(["updated", "updated_at"], "updated", SyncFieldKind.UnixTime, true),
        R("created_by", "createdBy", true), R("updated_by", "updatedBy", true),
        B("is_deleted", "isDeleted")
    ];
    /// <summary>
    /// Builds a finance root from its own fields, then FinanceAudit, then a read-only usn. Worked
    /// count for Agreement: 8 own fields + 5 audit + 1 usn = 14 fields. A null children argument
    /// becomes an empty list, and composition stays null when omitted.
    /// </summary>
    private static SyncEntityMapping Finance(string table, SyncFieldMap[] fields,
        SyncChildMapping[] children = null, SyncDocumentComposition composition = null) => new()
    {
        Table = table, Fields = [..fields, ..FinanceAudit, N("usn", "usn", true)],
        Children = children ?? [], Composition = composition,
        LocalOnlyColumns = ["isChanged", "denySync"]
    };
    /// <summary>
    /// Like Finance but without a usn field and with OmitsDeletedRows set. Children come through
    /// params, so a call without them yields an empty array, which is how leaf tables end the
    /// nesting. Each child gets its own fields plus the five audit fields; agreement parties, for
    /// example, ends with 6 + 5 = 11.
    /// </summary>
    private static SyncChildMapping FinanceChild(string table, string key, string parent,
        SyncFieldMap[] fields, params SyncChildMapping[] children) => new()
    {
        Table = table, ServerKey = key, ParentColumn = parent,
        Fields = [..fields, ..FinanceAudit], Children = children,
        OmitsDeletedRows = true, LocalOnlyColumns = ["isChanged"]
    };
    /// <summary>
    /// Nests three levels below the root. The agreement holds parties and engagements, an
    /// engagement holds matters and fee_components, and a fee component holds parties and
    /// modifiers. The key parties appears at two depths, told apart only by position in the tree
    /// and by table. Each ParentColumn names the guid of the mapping directly above it.
    /// </summary>
    public static SyncEntityMapping Agreement => Finance("FINANCE_AGREEMENT", [
        T("number", "number"), D("date", "date"), T("document_type", "documentType"), T("currency", "currency"), D("start", "start"), D("finish", "finish"), T("description", "description"), R("parent", "parentGuid")],
        [
            FinanceChild("FINANCE_AGREEMENT_PARTY", "parties", "agreementGuid", [R("person", "personGuid"), T("role", "role"), B("is_primary", "isPrimary"), B("is_signatory", "isSignatory"), T("signatory_basis", "signatoryBasis"), T("note", "note")]),
            FinanceChild("FINANCE_ENGAGEMENT", "engagements", "agreementGuid", [T("title", "title"), T("subject", "subject"), T("scope_included", "scopeIncluded"), T("scope_excluded", "scopeExcluded"), T("status", "status"), T("new_matter_policy", "newMatterPolicy"), D("start", "start"), D("finish", "finish")], [
                FinanceChild("FINANCE_ENGAGEMENT_MATTER", "matters", "engagementGuid", [R("case", "caseGuid"), T("relation_type", "relationType"), T("note", "note")]),
                FinanceChild("FINANCE_FEE_COMPONENT", "fee_components", "engagementGuid", [T("type", "type"), T("title", "title"), T("calculation_basis", "calculationBasis"), N("amount", "amount"), N("rate_default", "rateDefault"), T("currency", "currency"), T("funding_mode", "fundingMode"), T("recurrence_period", "recurrencePeriod"), T("proration", "proration"), N("due_days", "dueDays"), T("unit_name", "unitName"), T("success_condition", "successCondition"), N("sort_order", "sortOrder"), B("active", "active")], [
                    FinanceChild("FINANCE_FEE_COMPONENT_PARTY", "parties", "feeComponentGuid", [R("person", "personGuid"), T("role", "role"), T("responsibility", "responsibility"), N("share_bps", "shareBps")]),
                    FinanceChild("FINANCE_FEE_MODIFIER", "modifiers", "feeComponentGuid", [T("kind", "kind"), T("value_type", "valueType"), N("value", "value"), T("description", "description")])
                ])
            ])
        ]);
    /// <summary>
    /// Every field after payer carries readOnly: paid and outstanding sums, state, the overdue
    /// flag, period key, source type and guid, and the invoice and act references. invoiceGuid and
    /// actGuid are the same column names that Invoice and Act use as their Composition column.
    /// </summary>
    public static SyncEntityMapping Charge => Finance("FINANCE_CHARGE", [
        T("kind", "kind"), T("title", "title"), N("sum", "sum"), T("currency", "currency"), N("vat_rate", "vatRate"), N("vat_sum", "vatSum"), T("status", "status"), D("due_date", "dueDate"), D("period_start", "periodStart"), D("period_end", "periodEnd"), R("agreement", "agreementGuid"), R("engagement", "engagementGuid"), R("fee_component", "feeComponentGuid"), R("case", "caseGuid"), R("case_stage", "caseStageGuid"), R("owner", "ownerGuid"), R("payer", "payerGuid"), N("paid_sum", "paidSum", true), N("outstanding", "outstanding", true), T("state", "state", true), B("is_overdue", "isOverdue", true), T("period_key", "periodKey", true), T("source_type", "sourceType", true), T("source_guid", "sourceGuid", true), R("invoice", "invoiceGuid", true), R("act", "actGuid", true)]);
    /// <summary>
    /// Only agreement, owner, date, due date and currency are left without readOnly. Number, number
    /// year, sums, payment state, the overdue flag and status are all readOnly. Composition.Column
    /// is invoiceGuid.
    /// </summary>
    public static SyncEntityMapping Invoice => Finance("FINANCE_INVOICE", [
        R("agreement", "agreementGuid"), R("owner", "ownerGuid"), D("date", "date"), D("due_date", "dueDate"), T("currency", "currency"), T("number", "number", true), N("number_year", "numberYear", true), N("sum", "sum", true), N("paid_sum", "paidSum", true), T("payment_state", "paymentState", true), B("is_overdue", "isOverdue", true), T("status", "status", true)], composition: new SyncDocumentComposition { Column = "invoiceGuid" });
    /// <summary>
    /// Same pattern as Invoice, with actGuid as the composition column and signed_at readOnly.
    /// </summary>
    public static SyncEntityMapping Act => Finance("FINANCE_ACT", [
        R("agreement", "agreementGuid"), R("owner", "ownerGuid"), D("date", "date"), T("currency", "currency"), T("number", "number", true), N("number_year", "numberYear", true), N("sum", "sum", true), T("status", "status", true), D("signed_at", "signedAt", true)], composition: new SyncDocumentComposition { Column = "actGuid" });
    /// <summary>
    /// sum carries no readOnly flag, while allocated_sum, unallocated and status are readOnly. Four
    /// parties are held as references: owner, contractor, customer and credited party.
    /// </summary>
    public static SyncEntityMapping Payment => Finance("FINANCE_PAYMENT", [
        T("number", "number"), D("date", "date"), N("sum", "sum"), T("direction", "direction"), T("method", "method"), T("currency", "currency"), T("details", "details"), T("description", "description"), R("owner", "ownerGuid"), R("contractor", "contractorGuid"), R("customer", "customerGuid"), R("credited_party", "creditedPartyGuid"), N("allocated_sum", "allocatedSum", true), N("unallocated", "unallocated", true), T("status", "status", true)]);
    /// <summary>
    /// Every own field is readOnly, and so are usn and four of the audit fields, which leaves
    /// is_deleted as the only field without the flag.
    /// </summary>
    public static SyncEntityMapping Allocation => Finance("FINANCE_ALLOCATION", [
        R("payment", "paymentGuid", true), R("charge", "chargeGuid", true), N("sum", "sum", true), T("note", "note", true)]);
    /// <summary>
    /// Defaults to an empty list, so roots that set no Children, such as Person or the monitoring
    /// mappings, expose an empty list rather than null.
    /// </summary>
    public IReadOnlyList<SyncChildMapping> Children { get; init; } = [];
    /// <summary>
    /// Also defaults to empty. In each mapping here, none of the listed names appears as a column
    /// in that mapping's Fields.
    /// </summary>
    public IReadOnlyList<string> LocalOnlyColumns { get; init; } = [];
}

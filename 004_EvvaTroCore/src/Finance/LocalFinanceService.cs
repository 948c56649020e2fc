/*
 * Keeps a workspace's agreements, charges, payments, allocations, invoices and acts in its SQLite
 * file and builds the finance views from them. Reads go through LocalRows.ReadAsync on the current
 * workspace file. Writes go through LocalRows.WriteAsync on the path the caller passes, run their
 * checks and row changes inside that transaction, then raise Changed and read the result back.
 * Loaders fetch flat tables and stitch them into object graphs with case-insensitive lookups,
 * leaving out rows whose isDeleted is set. Paid, allocated and outstanding totals are recomputed
 * from live allocation rows, and payment and document state changes are written directly and
 * queued with FinanceCommandStore in the same transaction.
 */
using System.Text.RegularExpressions;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Workspace;
using Microsoft.Data.Sqlite;

namespace EvvaTro.Core.Finance;

/// <summary>
/// Agreements, charges, payments with their allocation, invoices and acts of a workspace, and the
/// receivables and billing queue computed from them. Money changes (posting, allocation, issuing…)
/// are applied to the rows at once and, in a bound workspace, queued as commands for the server.
/// </summary>
public sealed class LocalFinanceService
{
    /// <summary>
    /// A shared instance. Listeners subscribe to its Changed event, which is raised by writes made
    /// through that same instance.
    /// </summary>
    public static LocalFinanceService Current { get; } = new();

    /// <summary>Raised after every write, on any thread.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// The path is resolved on each access, so reads follow whichever workspace is current, while
    /// writes use the databasePath their caller passes.
    /// </summary>
    private static string Path => LocalWorkspace.Current.FilePath;

    // ---------------------------------------------------------------- agreements

    public Task<IReadOnlyList<Agreement>> ListAsync(CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync<IReadOnlyList<Agreement>>(Path, async (connection, token) => await LoadAgreementsAsync(connection, null, token), cancellationToken);

    /// <summary>
    /// Loads with the guid filter and returns null when the agreement is missing or hidden.
    /// </summary>
    public async Task<Agreement?> GetAsync(string guid, CancellationToken cancellationToken = default) =>
        (await LocalRows.ReadAsync(Path, (connection, token) => LoadAgreementsAsync(connection, guid, token), cancellationToken)).FirstOrDefault();

    /// <summary>
    /// Every child table is read whole on each call, even when only one guid is asked for, and
    /// joined in memory. The optional transaction lets a write such as CreateChargeAsync read
    /// inside its own transaction.
    /// </summary>
    private static async Task<List<Agreement>> LoadAgreementsAsync(SqliteConnection connection, string? guid, CancellationToken token, SqliteTransaction? transaction = null)
    {
        // People are loaded once and shared by every mapper below for names and avatars.
        var people = await PeopleAsync(connection, token, transaction);
        // Deleted cases are left out of this title map, so a matter pointing at one gets a null
        // CaseTitle and drops out of MattersLine.
        var cases = (await LocalRows.QueryAsync(connection, transaction, "SELECT guid, title FROM CASE_DATA WHERE COALESCE(isDeleted, 0) = 0;",
            row => (row.Str("guid"), row.Str("title")), token)).ToDictionary(item => item.Item1, item => item.Item2, StringComparer.OrdinalIgnoreCase);
        // Reads a child table's live rows in rowid order and groups them by their parent column,
        // ignoring case. An ILookup gives an empty sequence for a parent with no rows, so the
        // stitching below needs no null checks. The table name is put into the SQL in quotes and
        // comes from the literals in this method.
        async Task<ILookup<string, T>> Children<T>(string table, string parent, Func<Row, T> map) =>
            (await LocalRows.QueryAsync(connection, transaction, $"SELECT * FROM \"{table}\" WHERE COALESCE(isDeleted, 0) = 0 ORDER BY rowid;",
                row => (Parent: row.Str(parent), Item: map(row)), token)).ToLookup(item => item.Parent, item => item.Item, StringComparer.OrdinalIgnoreCase);
        var parties = await Children("FINANCE_AGREEMENT_PARTY", "agreementGuid", row => new AgreementParty
        {
            Guid = row.Str("guid"), Role = row.Str("role"), PersonGuid = row.Text("personGuid"), PersonName = NameOf(people, row.Text("personGuid")),
            IsPrimary = row.Bool("isPrimary"), IsSignatory = row.Bool("isSignatory"), SignatoryBasis = row.Text("signatoryBasis"), Note = row.Text("note"),
        });
        // A fee party loaded without a responsibility gets "sole".
        var feeParties = await Children("FINANCE_FEE_COMPONENT_PARTY", "feeComponentGuid", row => new FeeComponentParty
        {
            Guid = row.Str("guid"), Role = row.Str("role"), PersonGuid = row.Text("personGuid"), PersonName = NameOf(people, row.Text("personGuid")),
            ShareBps = row.Int("shareBps"), Responsibility = row.Text("responsibility") ?? "sole",
        });
        // A null modifier value reads as 0.
        var modifiers = await Children("FINANCE_FEE_MODIFIER", "feeComponentGuid", row => new FeeModifier
        {
            Guid = row.Str("guid"), Kind = row.Str("kind"), ValueType = row.Str("valueType"), Value = row.Long("value") ?? 0, Description = row.Text("description"),
        });
        // A fee whose active column is null counts as active.
        var fees = await Children("FINANCE_FEE_COMPONENT", "engagementGuid", row => new FeeComponent
        {
            Guid = row.Str("guid"), Type = row.Str("type"), Title = row.Str("title"), CalculationBasis = row.Text("calculationBasis"), Amount = row.Long("amount"),
            RateDefault = row.Long("rateDefault"), Currency = row.Text("currency") ?? "RUB", FundingMode = row.Text("fundingMode") ?? "client",
            RecurrencePeriod = row.Text("recurrencePeriod"), Proration = row.Text("proration") ?? "none", DueDays = row.Int("dueDays"), UnitName = row.Text("unitName"),
            SuccessCondition = row.Text("successCondition"), SortOrder = row.Int("sortOrder") ?? 0, Active = row.IsNull("active") || row.Bool("active"),
        });
        // Parties and modifiers are attached to the fee objects before engagements are built, so
        // each fee is complete by the time it is grouped under its engagement.
        foreach (var fee in fees.SelectMany(group => group))
        {
            fee.Parties = feeParties[fee.Guid!].ToList();
            fee.Modifiers = modifiers[fee.Guid!].ToList();
        }
        var matters = await Children("FINANCE_ENGAGEMENT_MATTER", "engagementGuid", row => new EngagementMatter
        {
            Guid = row.Str("guid"), CaseGuid = row.Text("caseGuid"), CaseTitle = row.Text("caseGuid") is { } c ? cases.GetValueOrDefault(c) : null,
            Relation = row.Text("relationType") ?? "covered", Note = row.Text("note"),
        });
        var engagements = await Children("FINANCE_ENGAGEMENT", "agreementGuid", row => new Engagement
        {
            Guid = row.Str("guid"), Title = row.Str("title"), Subject = row.Str("subject"), ScopeIncluded = row.Text("scopeIncluded"),
            ScopeExcluded = row.Text("scopeExcluded"), Status = row.Text("status") ?? "active", NewMatterPolicy = row.Text("newMatterPolicy") ?? "manual",
            Start = row.Date("start"), Finish = row.Date("finish"),
        });
        foreach (var engagement in engagements.SelectMany(group => group))
        {
            engagement.Matters = matters[engagement.Guid!].ToList();
            // Fees are sorted by sortOrder, which SaveAsync writes as each fee's index in the
            // edited list, so the editor's order comes back.
            engagement.FeeComponents = fees[engagement.Guid!].OrderBy(fee => fee.SortOrder).ToList();
        }
        // The optional guid filter ignores case. Results are ordered newest date first, with blank
        // dates last because '' is the lowest text in a descending sort, then later rows first.
        var agreements = await LocalRows.QueryAsync(connection, transaction,
            "SELECT * FROM FINANCE_AGREEMENT WHERE COALESCE(isDeleted, 0) = 0" + (guid is null ? "" : " AND guid = $guid COLLATE NOCASE") + " ORDER BY COALESCE(date, '') DESC, rowid DESC;",
            row => new Agreement
            {
                Guid = row.Str("guid"), Number = row.Str("number"), Date = row.Date("date"), Start = row.Date("start"), Finish = row.Date("finish"),
                DocumentType = row.Text("documentType") ?? "agreement", Currency = row.Text("currency") ?? "RUB", Description = row.Text("description"),
                ParentGuid = row.Text("parentGuid"), CreatedAt = row.Long("created"), DenySync = row.Bool("denySync"), Usn = row.Long("usn") ?? -1,
            }, token, ("$guid", guid));
        // Titles come from every agreement, hidden ones included, so an agreement whose parent was
        // deleted still shows the parent's title. Each title is taken from the Title of an
        // Agreement object filled with these four columns.
        var titles = (await LocalRows.QueryAsync(connection, transaction, "SELECT guid, number, documentType, date FROM FINANCE_AGREEMENT;", row => new Agreement
        {
            Guid = row.Str("guid"), Number = row.Str("number"), DocumentType = row.Text("documentType") ?? "agreement", Date = row.Date("date"),
        }, token)).ToDictionary(item => item.Guid, item => item.Title, StringComparer.OrdinalIgnoreCase);
        foreach (var agreement in agreements)
        {
            // Children of hidden agreements stay in the lookups but are never reached, because
            // they are read only by the guid of a listed agreement.
            agreement.Parties = parties[agreement.Guid].ToList();
            agreement.Engagements = engagements[agreement.Guid].ToList();
            agreement.ParentTitle = agreement.ParentGuid is { } parent ? titles.GetValueOrDefault(parent) : null;
            // The avatar belongs to the client party that AgreementRules.Client picks, primary
            // first.
            agreement.ClientAvatarUrl = AgreementRules.Client(agreement.Parties)?.PersonGuid is { } client ? people.GetValueOrDefault(client)?.AvatarUrl : null;
            // Case titles from all engagements, with blanks dropped and repeats removed:
            // engagements covering cases titled A, B and A again give "A, B".
            agreement.MattersLine = string.Join(", ", agreement.Engagements.SelectMany(item => item.Matters).Select(item => item.CaseTitle).Where(title => !string.IsNullOrWhiteSpace(title)).Distinct());
        }
        return agreements;
    }

    /// <summary>Saves the agreement and replaces its parties, engagements, matters and (when asked) fee components.</summary>
    public async Task<Agreement> SaveAsync(Agreement agreement, string actorGuid, string databasePath, bool isNew)
    {
        // Validation runs before the guid is assigned and before the write opens, so a refused
        // agreement changes nothing in the file.
        ValidateAgreement(agreement);
        // A new agreement always gets a fresh guid, even when the object already carried one.
        if (isNew || string.IsNullOrWhiteSpace(agreement.Guid)) agreement.Guid = Guid.NewGuid().ToString();
        // The whole graph, from the root row down to fee modifiers, is written with the one
        // transaction that WriteAsync passes in.
        await LocalRows.WriteAsync(databasePath, async (connection, transaction, token) =>
        {
            // The number is trimmed, the currency is upper-cased ("rub" is stored as "RUB"), and a
            // blank parent is stored as null.
            var values = new Dictionary<string, object?>
            {
                ["number"] = agreement.Number.Trim(), ["date"] = LocalRows.DateText(agreement.Date), ["documentType"] = agreement.DocumentType,
                ["currency"] = agreement.Currency.Trim().ToUpperInvariant(), ["start"] = LocalRows.DateText(agreement.Start), ["finish"] = LocalRows.DateText(agreement.Finish),
                ["description"] = agreement.Description, ["parentGuid"] = string.IsNullOrWhiteSpace(agreement.ParentGuid) ? null : agreement.ParentGuid,
            };
            // A new row is inserted with its guid. An existing row must be found and updated; if
            // it is not, the save stops with a "not found" message.
            if (isNew)
            {
                values["guid"] = agreement.Guid;
                await LocalRows.InsertAsync(connection, transaction, "FINANCE_AGREEMENT", RowKind.Root, values, actorGuid, token);
            }
            else if (!await LocalRows.ExistsAsync(connection, transaction, "FINANCE_AGREEMENT", agreement.Guid, token)
                     || !await LocalRows.UpdateAsync(connection, transaction, "FINANCE_AGREEMENT", RowKind.Root, agreement.Guid, values, actorGuid, token))
                throw new FinanceWriteException("Соглашение не найдено: возможно, оно удалено.");
            // Parties use removeMissing, so a party dropped in the editor is soft-deleted.
            await ReplaceAsync(connection, transaction, "FINANCE_AGREEMENT_PARTY", "agreementGuid", agreement.Guid, true, actorGuid, token,
                agreement.Parties.Select(party => (party.Guid, new Dictionary<string, object?>
                {
                    ["personGuid"] = party.PersonGuid, ["role"] = party.Role, ["isPrimary"] = party.IsPrimary ? 1 : 0, ["isSignatory"] = party.IsSignatory ? 1 : 0,
                    ["signatoryBasis"] = party.SignatoryBasis, ["note"] = party.Note,
                })));
            // ReplaceAsync returns the guids in input order, so Zip pairs each engagement with its
            // stored guid. New guids are written back onto the objects before their children are
            // saved under them.
            var engagementGuids = await ReplaceAsync(connection, transaction, "FINANCE_ENGAGEMENT", "agreementGuid", agreement.Guid, true, actorGuid, token,
                agreement.Engagements.Select(item => (item.Guid, new Dictionary<string, object?>
                {
                    ["title"] = item.Title, ["subject"] = item.Subject, ["scopeIncluded"] = item.ScopeIncluded, ["scopeExcluded"] = item.ScopeExcluded,
                    ["status"] = item.Status, ["newMatterPolicy"] = item.NewMatterPolicy, ["start"] = LocalRows.DateText(item.Start), ["finish"] = LocalRows.DateText(item.Finish),
                })));
            foreach (var (engagement, engagementGuid) in agreement.Engagements.Zip(engagementGuids))
            {
                engagement.Guid = engagementGuid;
                await ReplaceAsync(connection, transaction, "FINANCE_ENGAGEMENT_MATTER", "engagementGuid", engagementGuid, true, actorGuid, token,
                    engagement.Matters.Select(matter => (matter.Guid, new Dictionary<string, object?>
                    {
                        ["caseGuid"] = matter.CaseGuid, ["relationType"] = matter.Relation, ["note"] = matter.Note,
                    })));
                // Fee components are pruned only for a new agreement or when the engagement sets
                // ReplaceFeeComponents; otherwise rows missing from the list stay live.
                // Type-specific columns are nulled for other types, a recurring fee without a
                // period gets "month", and sortOrder records the list position.
                var feeGuids = await ReplaceAsync(connection, transaction, "FINANCE_FEE_COMPONENT", "engagementGuid", engagementGuid,
                    isNew || engagement.ReplaceFeeComponents, actorGuid, token,
                    engagement.FeeComponents.Select((fee, index) => (fee.Guid, new Dictionary<string, object?>
                    {
                        ["type"] = fee.Type, ["title"] = fee.Title.Trim(), ["calculationBasis"] = fee.CalculationBasis, ["amount"] = fee.Amount, ["rateDefault"] = fee.RateDefault,
                        ["currency"] = fee.Currency, ["fundingMode"] = fee.FundingMode, ["recurrencePeriod"] = fee.Type == "recurring" ? fee.RecurrencePeriod ?? "month" : null,
                        ["proration"] = fee.Proration, ["dueDays"] = fee.DueDays, ["unitName"] = fee.Type == "unit" ? fee.UnitName : null,
                        ["successCondition"] = fee.Type == "success" ? fee.SuccessCondition : null, ["sortOrder"] = index, ["active"] = fee.Active ? 1 : 0,
                    })));
                // Each fee takes its stored guid before its parties and modifiers are replaced
                // under it.
                foreach (var (fee, feeGuid) in engagement.FeeComponents.Zip(feeGuids))
                {
                    fee.Guid = feeGuid;
                    await ReplaceAsync(connection, transaction, "FINANCE_FEE_COMPONENT_PARTY", "feeComponentGuid", feeGuid, true, actorGuid, token,
                        fee.Parties.Select(party => (party.Guid, new Dictionary<string, object?>
                        {
                            ["personGuid"] = party.PersonGuid, ["role"] = party.Role, ["responsibility"] = party.Responsibility, ["shareBps"] = party.ShareBps,
                        })));
                    await ReplaceAsync(connection, transaction, "FINANCE_FEE_MODIFIER", "feeComponentGuid", feeGuid, true, actorGuid, token,
                        fee.Modifiers.Select(modifier => (modifier.Guid, new Dictionary<string, object?>
                        {
                            ["kind"] = modifier.Kind, ["valueType"] = modifier.ValueType, ["value"] = modifier.Value, ["description"] = modifier.Description,
                        })));
                }
            }
            return true;
        });
        // Raised after WriteAsync returns, so listeners see the stored data. An exception inside
        // the write skips it.
        Raise();
        // The saved agreement is read back through the current workspace path. If it is not found,
        // the passed object is returned, which by now carries every assigned guid.
        return await GetAsync(agreement.Guid) ?? agreement;
    }

    /// <summary>
    /// Writes the rows of a child list (new guids for new rows) and, when removeMissing, hides the
    /// parent's rows not in the list; marks the rows changed. Returns the rows' guids in order.
    /// </summary>
    private static async Task<List<string>> ReplaceAsync(SqliteConnection connection, SqliteTransaction transaction, string table, string parentColumn,
        string parentGuid, bool removeMissing, string actor, CancellationToken token, IEnumerable<(string? Guid, Dictionary<string, object?> Values)> rows)
    {
        var guids = new List<string>();
        foreach (var (guid, values) in rows)
        {
            // The parent column and isDeleted = 0 are added to the caller's dictionaries, so a row
            // that was soft-deleted and appears in the list again becomes live.
            values[parentColumn] = parentGuid;
            values["isDeleted"] = 0;
            // A row with a guid is tried as an update first. A blank guid, or one that UpdateAsync
            // reports as not updated, is inserted instead, keeping the given guid when there is
            // one.
            if (string.IsNullOrWhiteSpace(guid) || !await LocalRows.UpdateAsync(connection, transaction, table, RowKind.AuditedChild, guid, values, actor, token))
            {
                values["guid"] = string.IsNullOrWhiteSpace(guid) ? Guid.NewGuid().ToString() : guid;
                await LocalRows.InsertAsync(connection, transaction, table, RowKind.AuditedChild, values, actor, token);
                guids.Add((string)values["guid"]!);
            }
            else guids.Add(guid);
        }
        // Example: stored rows A and B, list [A, new row]. A is updated, the new row is inserted
        // with a fresh guid C, B is soft-deleted, and [A, C] is returned. Without removeMissing, B
        // stays live.
        if (removeMissing)
            foreach (var stale in await LocalRows.QueryAsync(connection, transaction,
                         $"SELECT guid FROM \"{table}\" WHERE \"{parentColumn}\" = $parent COLLATE NOCASE AND COALESCE(isDeleted, 0) = 0;",
                         row => row.Str("guid"), token, ("$parent", parentGuid)))
                if (!guids.Contains(stale, StringComparer.OrdinalIgnoreCase))
                    await LocalRows.SoftDeleteAsync(connection, transaction, table, RowKind.AuditedChild, stale, actor, token);
        return guids;
    }

    /// <summary>The agreement editor's rules, repeated here: the service has the last word.</summary>
    private static void ValidateAgreement(Agreement agreement)
    {
        // The currency is trimmed before the check, so " rub " passes and is upper-cased on save;
        // a null currency fails.
        if (!Regex.IsMatch(agreement.Currency?.Trim() ?? "", "^[A-Za-z]{3}$")) throw new FinanceWriteException("Валюта — три латинские буквы, например RUB.");
        // A blank guid never matches, so a new agreement always passes this check.
        if (AgreementRules.SameGuid(agreement.ParentGuid, agreement.Guid)) throw new FinanceWriteException("Соглашение не может относиться к самому себе.");
        // Every fee of every engagement is checked, and the first rule that fails throws.
        foreach (var fee in agreement.Engagements.SelectMany(item => item.FeeComponents))
        {
            if (string.IsNullOrWhiteSpace(fee.Title)) throw new FinanceWriteException("Укажите название условия оплаты.");
            // Lifted comparisons with null are false, so an empty amount or rate passes this
            // check.
            if (fee.Amount < 0 || fee.RateDefault < 0) throw new FinanceWriteException("Сумма и ставка не могут быть отрицательными.");
            // For a recurring fee, a null amount counts as 0 and is refused.
            if (fee.Type == "recurring" && (fee.Amount ?? 0) <= 0) throw new FinanceWriteException($"«{fee.Title}»: у абонентской платы нужна сумма.");
            if (fee.Type == "success" && string.IsNullOrWhiteSpace(fee.SuccessCondition)) throw new FinanceWriteException($"«{fee.Title}»: опишите условие успеха.");
            if (fee.DueDays < 0) throw new FinanceWriteException("Срок оплаты не может быть отрицательным.");
            if (fee.Modifiers.Any(item => item.Value <= 0)) throw new FinanceWriteException($"«{fee.Title}»: величина скидки или надбавки должна быть больше нуля.");
            // A pro bono fee must have no parties and skips the payer and creditor rules.
            if (fee.FundingMode == "pro_bono")
            {
                if (fee.Parties.Count > 0) throw new FinanceWriteException($"«{fee.Title}»: у работы pro bono нет плательщиков.");
                continue;
            }
            var payers = fee.Parties.Where(item => item.Role == "payer").ToList();
            // There must be exactly one party with the role "creditor", compared case-sensitively
            // here, and the fee's Creditor must carry a person.
            if (fee.Parties.Count(item => item.Role == "creditor") != 1 || string.IsNullOrWhiteSpace(fee.Creditor?.PersonGuid))
                throw new FinanceWriteException($"«{fee.Title}»: укажите одного получателя денег.");
            if (payers.Count == 0 || payers.Any(item => string.IsNullOrWhiteSpace(item.PersonGuid)))
                throw new FinanceWriteException($"«{fee.Title}»: укажите плательщика.");
            // A single payer's share is ignored. With several payers, each needs a share above
            // zero and the shares must total 10000: 6000 + 4000 passes, while 5000 + 4000 and
            // 10000 + null fail.
            if (payers.Count > 1 && (payers.Any(item => item.ShareBps is not > 0) || payers.Sum(item => item.ShareBps ?? 0) != 10000))
                throw new FinanceWriteException($"«{fee.Title}»: доли плательщиков должны в сумме давать 100 %.");
        }
    }

    /// <summary>Hides the agreement; its parties and charges stay in the file.</summary>
    public async Task DeleteAsync(string guid, string actorGuid, string databasePath)
    {
        // Only the root row is soft-deleted. Its parties, engagements and fees keep their live
        // flags but are no longer reached through the agreement loader. Charges under the
        // agreement keep its title, because charge loading reads titles from hidden agreements
        // too.
        await LocalRows.WriteAsync(databasePath, (connection, transaction, token) =>
            LocalRows.SoftDeleteAsync(connection, transaction, "FINANCE_AGREEMENT", RowKind.Root, guid, actorGuid, token));
        Raise();
    }

    // ---------------------------------------------------------------- charges

    public Task<IReadOnlyList<Charge>> ListChargesAsync(string? agreementGuid = null, CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync<IReadOnlyList<Charge>>(Path, async (connection, token) =>
            await LoadChargesAsync(connection, null, agreementGuid is null ? "" : " AND c.agreementGuid = $filter COLLATE NOCASE", agreementGuid, token), cancellationToken);

    /// <summary>
    /// The filter is a fragment appended to the WHERE clause, with its value bound as $filter.
    /// </summary>
    public async Task<Charge?> GetChargeAsync(string guid, CancellationToken cancellationToken = default) =>
        (await LocalRows.ReadAsync(Path, (connection, token) => LoadChargesAsync(connection, null, " AND c.guid = $filter COLLATE NOCASE", guid, token), cancellationToken))
        .FirstOrDefault();

    /// <summary>
    /// Charges linked to the given invoice; ListActChargesAsync does the same through actGuid.
    /// </summary>
    public Task<IReadOnlyList<Charge>> ListInvoiceChargesAsync(string guid) =>
        LocalRows.ReadAsync<IReadOnlyList<Charge>>(Path, async (connection, token) =>
            await LoadChargesAsync(connection, null, " AND c.invoiceGuid = $filter COLLATE NOCASE", guid, token));

    public Task<IReadOnlyList<Charge>> ListActChargesAsync(string guid) =>
        LocalRows.ReadAsync<IReadOnlyList<Charge>>(Path, async (connection, token) =>
            await LoadChargesAsync(connection, null, " AND c.actGuid = $filter COLLATE NOCASE", guid, token));

    private static async Task<List<Charge>> LoadChargesAsync(SqliteConnection connection, SqliteTransaction? transaction, string filter, string? value, CancellationToken token)
    {
        var people = await PeopleAsync(connection, token, transaction);
        // Agreement titles include hidden agreements, so a charge keeps its agreement's title
        // after that agreement is deleted.
        var agreements = (await LocalRows.QueryAsync(connection, transaction, "SELECT guid, number, documentType, date FROM FINANCE_AGREEMENT;", row => new Agreement
        {
            Guid = row.Str("guid"), Number = row.Str("number"), DocumentType = row.Text("documentType") ?? "agreement", Date = row.Date("date"),
        }, token)).ToDictionary(item => item.Guid, item => item.Title, StringComparer.OrdinalIgnoreCase);
        // A charge with no due date gets '9999', which sorts after dated text, so undated charges
        // come last; ties keep insertion order. Remaining uses the stored outstanding value, or
        // sum minus paidSum when that is null.
        return await LocalRows.QueryAsync(connection, transaction,
            $"SELECT c.* FROM FINANCE_CHARGE c WHERE COALESCE(c.isDeleted, 0) = 0{filter} ORDER BY COALESCE(c.dueDate, '9999'), c.rowid;", row =>
            {
                var payer = row.Text("payerGuid");
                return new Charge
                {
                    Guid = row.Str("guid"), Title = row.Str("title"), Kind = row.Text("kind") ?? "manual", Sum = row.Long("sum") ?? 0, Currency = row.Text("currency") ?? "RUB",
                    VatRate = row.Long("vatRate"), VatSum = row.Long("vatSum"), Status = row.Text("status") ?? "active", State = row.Text("state") ?? "open",
                    DueDate = row.Date("dueDate"), PeriodStart = row.Date("periodStart"), PeriodEnd = row.Date("periodEnd"), AgreementGuid = row.Text("agreementGuid"),
                    AgreementTitle = row.Text("agreementGuid") is { } agreement ? agreements.GetValueOrDefault(agreement) : null,
                    EngagementGuid = row.Text("engagementGuid"), FeeComponentGuid = row.Text("feeComponentGuid"), CaseGuid = row.Text("caseGuid"),
                    CaseStageGuid = row.Text("caseStageGuid"), OwnerGuid = row.Text("ownerGuid"), PayerGuid = payer, PayerName = NameOf(people, payer),
                    PayerAvatarUrl = payer is null ? null : people.GetValueOrDefault(payer)?.AvatarUrl, PaidSum = row.Long("paidSum") ?? 0,
                    Remaining = row.Long("outstanding") ?? ((row.Long("sum") ?? 0) - (row.Long("paidSum") ?? 0)),
                    InvoiceGuid = row.Text("invoiceGuid"), ActGuid = row.Text("actGuid"), CreatedAt = row.Unix("created"),
                };
            }, token, ("$filter", value));
    }

    /// <summary>A manual charge under an agreement with fee terms; payer and owner default from the terms.</summary>
    public async Task<Charge> CreateChargeAsync(ChargeCreateRequest request, string actorGuid, string databasePath)
    {
        // The title and sum are checked before the write opens.
        if (string.IsNullOrWhiteSpace(request.Title)) throw new FinanceWriteException("Укажите, за что начисление.");
        if (request.Sum <= 0) throw new FinanceWriteException("Сумма начисления должна быть больше нуля.");
        var guid = Guid.NewGuid().ToString();
        await LocalRows.WriteAsync(databasePath, async (connection, transaction, token) =>
        {
            // The agreement is read inside the write's transaction, and a missing or hidden
            // agreement stops the charge.
            var agreement = (await LoadAgreementsAsync(connection, request.AgreementGuid, token, transaction)).FirstOrDefault()
                ?? throw new FinanceWriteException("Соглашение не найдено.");
            var fees = agreement.Engagements.SelectMany(item => item.FeeComponents).ToList();
            if (fees.Count == 0) throw new FinanceWriteException("Начислить можно только по соглашению с условиями оплаты.");
            // A fee guid that matches no fee leaves fee null; the requested guid is still stored
            // below.
            var fee = fees.FirstOrDefault(item => AgreementRules.SameGuid(item.Guid, request.FeeComponentGuid));
            // The engagement is the one holding the matched fee. With no fee match, it is looked
            // up by the request's engagement guid.
            var engagement = agreement.Engagements.FirstOrDefault(item => item.FeeComponents.Contains(fee!)) ?? agreement.Engagements.FirstOrDefault(item => AgreementRules.SameGuid(item.Guid, request.EngagementGuid));
            // The payer comes from the request, then the fee's first payer party, then the
            // agreement's primary client party. If none is found, the charge is refused.
            var payer = request.PayerGuid ?? fee?.Parties.FirstOrDefault(item => item.Role == "payer")?.PersonGuid ?? AgreementRules.Client(agreement.Parties)?.PersonGuid;
            if (string.IsNullOrWhiteSpace(payer)) throw new FinanceWriteException("Укажите плательщика начисления.");
            // VAT is taken out of a VAT-inclusive sum, with the rate in basis points: 12000
            // kopecks at 2000 (20 %) gives 12000 × 2000 / 12000 = 2000 kopecks, and integer
            // division drops any fraction. An unset due date is today plus the fee's DueDays. The
            // owner comes from the request, then the fee's creditor, then the agreement's primary
            // provider. The charge starts open, with nothing paid and all of it outstanding.
            await LocalRows.InsertAsync(connection, transaction, "FINANCE_CHARGE", RowKind.Root, new Dictionary<string, object?>
            {
                ["guid"] = guid, ["kind"] = request.Kind ?? "manual", ["title"] = request.Title.Trim(), ["sum"] = request.Sum, ["currency"] = request.Currency,
                ["vatRate"] = request.VatRate, ["vatSum"] = request.VatRate is { } rate ? request.Sum * rate / (10000 + rate) : null, ["status"] = "active",
                ["dueDate"] = LocalRows.DateText(request.DueDate ?? (fee?.DueDays is { } days ? DateOnly.FromDateTime(DateTime.Today).AddDays(days) : null)),
                ["periodStart"] = LocalRows.DateText(request.PeriodStart), ["periodEnd"] = LocalRows.DateText(request.PeriodEnd),
                ["agreementGuid"] = agreement.Guid, ["engagementGuid"] = engagement?.Guid ?? request.EngagementGuid, ["feeComponentGuid"] = fee?.Guid ?? request.FeeComponentGuid,
                ["caseGuid"] = request.CaseGuid, ["caseStageGuid"] = request.CaseStageGuid,
                ["ownerGuid"] = request.OwnerGuid ?? fee?.Creditor?.PersonGuid ?? AgreementRules.Provider(agreement.Parties)?.PersonGuid,
                ["payerGuid"] = payer, ["paidSum"] = 0L, ["outstanding"] = request.Sum, ["state"] = "open", ["sourceType"] = "manual",
            }, actorGuid, token);
            return true;
        });
        Raise();
        // The charge is read back through the current workspace path, and the method throws if it
        // is not found there.
        return await GetChargeAsync(guid) ?? throw new FinanceWriteException("Начисление не сохранено.");
    }

    public async Task<Charge> SaveChargeAsync(Charge charge, string actorGuid, string databasePath)
    {
        if (string.IsNullOrWhiteSpace(charge.Title)) throw new FinanceWriteException("Укажите, за что начисление.");
        await LocalRows.WriteAsync(databasePath, async (connection, transaction, token) =>
        {
            // The paid amount comes from the stored charge, not from the object passed in.
            var stored = (await LoadChargesAsync(connection, transaction, " AND c.guid = $filter COLLATE NOCASE", charge.Guid, token)).FirstOrDefault()
                ?? throw new FinanceWriteException("Начисление не найдено.");
            // This runs before the positive-sum check, so lowering a partly paid charge to 0
            // reports the paid amount.
            if (charge.Sum < stored.PaidSum) throw new FinanceWriteException($"Сумма меньше уже оплаченной ({FinanceMoney.Format(stored.PaidSum)}).");
            if (charge.Sum <= 0) throw new FinanceWriteException("Сумма начисления должна быть больше нуля.");
            // Outstanding and state are recomputed from the stored paid sum. Paid 3000 with a new
            // sum of 5000 gives 2000 outstanding and "partial"; paid 0 gives "open"; paid 5000
            // with sum 5000 gives "paid". Currency, owner, agreement and document links are not
            // written here.
            await LocalRows.UpdateAsync(connection, transaction, "FINANCE_CHARGE", RowKind.Root, charge.Guid, new Dictionary<string, object?>
            {
                ["title"] = charge.Title.Trim(), ["sum"] = charge.Sum, ["status"] = charge.Status, ["dueDate"] = LocalRows.DateText(charge.DueDate),
                ["periodStart"] = LocalRows.DateText(charge.PeriodStart), ["periodEnd"] = LocalRows.DateText(charge.PeriodEnd), ["caseGuid"] = charge.CaseGuid,
                ["payerGuid"] = charge.PayerGuid, ["vatRate"] = charge.VatRate, ["outstanding"] = charge.Sum - stored.PaidSum,
                ["state"] = stored.PaidSum == 0 ? "open" : stored.PaidSum >= charge.Sum ? "paid" : "partial",
            }, actorGuid, token);
            return true;
        });
        Raise();
        return await GetChargeAsync(charge.Guid) ?? charge;
    }

    // ---------------------------------------------------------------- payments

    public Task<IReadOnlyList<Payment>> ListPaymentsAsync(CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync<IReadOnlyList<Payment>>(Path, async (connection, token) => await LoadPaymentsAsync(connection, null, null, token), cancellationToken);

    /// <summary>
    /// Payer is the person behind customerGuid and PayeePerson the one behind contractorGuid. A
    /// null unallocated column falls back to sum minus allocatedSum, and a null status reads as
    /// draft.
    /// </summary>
    private static async Task<List<Payment>> LoadPaymentsAsync(SqliteConnection connection, SqliteTransaction? transaction, string? guid, CancellationToken token)
    {
        var people = await PeopleAsync(connection, token, transaction);
        return await LocalRows.QueryAsync(connection, transaction,
            "SELECT * FROM FINANCE_PAYMENT WHERE COALESCE(isDeleted, 0) = 0" + (guid is null ? "" : " AND guid = $guid COLLATE NOCASE") + " ORDER BY COALESCE(date, '') DESC, rowid DESC;",
            row => new Payment
            {
                Guid = row.Str("guid"), Number = row.Text("number"), Date = row.Date("date"), Sum = row.Long("sum") ?? 0, Direction = row.Text("direction"),
                Method = row.Text("method"), Currency = row.Text("currency") ?? "RUB", Details = row.Text("details"), Description = row.Text("description"),
                OwnerGuid = row.Text("ownerGuid"), ContractorGuid = row.Text("contractorGuid"), CustomerGuid = row.Text("customerGuid"),
                CreditedPartyGuid = row.Text("creditedPartyGuid"), Status = row.Text("status") ?? "draft", AllocatedSum = row.Long("allocatedSum") ?? 0,
                Unallocated = row.Long("unallocated") ?? ((row.Long("sum") ?? 0) - (row.Long("allocatedSum") ?? 0)),
                Payer = row.Text("customerGuid") is { } payer ? people.GetValueOrDefault(payer) : null,
                PayeePerson = row.Text("contractorGuid") is { } payee ? people.GetValueOrDefault(payee) : null,
            }, token, ("$guid", guid));
    }

    /// <summary>
    /// The left join keeps allocations whose charge row is gone, with a null title. It does not
    /// filter hidden charges, so a deleted charge still lends its title.
    /// </summary>
    public Task<IReadOnlyList<Allocation>> ListAllocationsAsync(string paymentGuid) =>
        LocalRows.ReadAsync<IReadOnlyList<Allocation>>(Path, async (connection, token) =>
            await LocalRows.QueryAsync(connection, null, """
                SELECT a.guid, a.paymentGuid, a.chargeGuid, a.sum, a.note, c.title AS chargeTitle
                  FROM FINANCE_ALLOCATION a LEFT JOIN FINANCE_CHARGE c ON c.guid = a.chargeGuid COLLATE NOCASE
                 WHERE a.paymentGuid = $payment COLLATE NOCASE AND COALESCE(a.isDeleted, 0) = 0 ORDER BY a.rowid;
                """, row => new Allocation
                {
                    Guid = row.Str("guid"), PaymentGuid = row.Str("paymentGuid"), ChargeGuid = row.Text("chargeGuid"), ChargeTitle = row.Text("chargeTitle"),
                    Sum = row.Long("sum") ?? 0, Note = row.Text("note"),
                }, token, ("$payment", paymentGuid)));

    /// <summary>
    /// The firms on our side: providers of agreements and owners of charges and payments (no
    /// table has an "our firm" flag).
    /// </summary>
    public Task<IReadOnlyList<string>> ListOurFirmGuidsAsync() =>
        LocalRows.ReadAsync<IReadOnlyList<string>>(Path, async (connection, token) =>
            (await LocalRows.QueryAsync(connection, null, """
                SELECT personGuid AS guid FROM FINANCE_AGREEMENT_PARTY WHERE role = 'provider' AND COALESCE(isDeleted, 0) = 0 AND personGuid IS NOT NULL
                UNION SELECT ownerGuid FROM FINANCE_CHARGE WHERE COALESCE(isDeleted, 0) = 0 AND ownerGuid IS NOT NULL
                UNION SELECT ownerGuid FROM FINANCE_PAYMENT WHERE COALESCE(isDeleted, 0) = 0 AND ownerGuid IS NOT NULL;
                """, row => row.Str("guid"), token)).Distinct(StringComparer.OrdinalIgnoreCase).ToList());

    public async Task<Payment> SavePaymentAsync(PaymentDraft draft, string actorGuid, string databasePath, bool isNew = true)
    {
        // Our firms are read before the write transaction and outside it.
        var ours = await ListOurFirmGuidsAsync();
        var guid = isNew || string.IsNullOrWhiteSpace(draft.Guid) ? Guid.NewGuid().ToString() : draft.Guid;
        await LocalRows.WriteAsync(databasePath, async (connection, transaction, token) =>
        {
            // An edit needs the stored payment, which also supplies the allocated sum, the stored
            // sides and the owner.
            var existing = isNew ? null : (await LoadPaymentsAsync(connection, transaction, guid, token)).FirstOrDefault()
                ?? throw new FinanceWriteException("Платёж не найден.");
            // A payment whose IsEditable is false is refused outright.
            if (existing is { IsEditable: false }) throw new FinanceWriteException("Отменённый платёж нельзя изменить.");
            // Once SidesLocked is set, the draft must keep the stored payer (customerGuid) and
            // payee (contractorGuid), compared with SameGuid.
            if (existing is { SidesLocked: true } && (!AgreementRules.SameGuid(existing.CustomerGuid, draft.PayerGuid) || !AgreementRules.SameGuid(existing.ContractorGuid, draft.PayeeGuid)))
                throw new FinanceWriteException("Деньги уже разнесены: плательщика и получателя не поменять. Сначала снимите разнесение.");
            // The actor and the stored owner count as ours in addition to the listed firms, so the
            // actor's side is recognised even before it appears in any finance table.
            var direction = PaymentRules.InferDirection(draft.PayerGuid, draft.PayeeGuid, PaymentRules.OurFirmGuids(actorGuid, ours, existing))
                ?? throw new FinanceWriteException("Одна сторона должна быть вашей фирмой");
            var allocated = existing?.AllocatedSum ?? 0;
            // SaveProblem checks the date, a positive sum not below the allocated sum, and two
            // present and distinct sides; its message is thrown as it is.
            if (PaymentRules.SaveProblem(draft.Date, draft.Sum, allocated, direction, draft.PayerGuid, draft.PayeeGuid) is { } problem) throw new FinanceWriteException(problem);
            // Our side becomes the owner: the payee for "in", the payer for "out". Unallocated is
            // recomputed from the new sum and the stored allocation: a sum of 10000 with 4000
            // allocated leaves 6000. Status is not in this dictionary, so an update keeps the
            // stored status.
            var values = new Dictionary<string, object?>
            {
                ["number"] = draft.Number.Trim(), ["date"] = LocalRows.DateText(draft.Date), ["sum"] = draft.Sum, ["direction"] = direction, ["method"] = draft.Method,
                ["currency"] = "RUB", ["details"] = draft.Details, ["description"] = draft.Description, ["customerGuid"] = draft.PayerGuid,
                ["contractorGuid"] = draft.PayeeGuid, ["creditedPartyGuid"] = string.IsNullOrWhiteSpace(draft.CreditedPartyGuid) ? null : draft.CreditedPartyGuid,
                ["ownerGuid"] = direction == "in" ? draft.PayeeGuid : draft.PayerGuid, ["allocatedSum"] = allocated, ["unallocated"] = draft.Sum - allocated,
            };
            // A new payment starts as a draft.
            if (existing is null)
            {
                values["guid"] = guid;
                values["status"] = "draft";
                await LocalRows.InsertAsync(connection, transaction, "FINANCE_PAYMENT", RowKind.Root, values, actorGuid, token);
            }
            else await LocalRows.UpdateAsync(connection, transaction, "FINANCE_PAYMENT", RowKind.Root, guid, values, actorGuid, token);
            return true;
        });
        Raise();
        // The payment is read back from the path that was written.
        return await PaymentAsync(databasePath, guid);
    }

    /// <summary>Draft → posted; a posted payment can be allocated.</summary>
    public Task<Payment> PostPaymentAsync(string guid, string actorGuid, string databasePath) =>
        PaymentCommandAsync(guid, databasePath, "post", new Dictionary<string, object?>(), async (connection, transaction, payment, token) =>
        {
            // Only a draft can be posted. The status is written through SetAsync, and the change
            // reaches the server through the "post" command that PaymentCommandAsync queues.
            if (payment.Status != "draft") throw new FinanceWriteException("Провести можно только черновик платежа.");
            await SetAsync(connection, transaction, "FINANCE_PAYMENT", guid, token, ("status", "posted"));
        });

    /// <summary>Cancels the payment and releases all its allocations; it stays listed.</summary>
    public Task<Payment> CancelPaymentAsync(string guid, string actorGuid, string databasePath) =>
        PaymentCommandAsync(guid, databasePath, "cancel", new Dictionary<string, object?>(), async (connection, transaction, payment, token) =>
        {
            // A cancelled payment cannot be cancelled again.
            if (payment.Status == "cancelled") throw new FinanceWriteException("Платёж уже отменён.");
            // All live allocations are hidden first, and the charges they were on are collected.
            var charges = await ReleaseAllocationsAsync(connection, transaction, guid, null, token);
            // Both totals are set to zero, because a cancelled payment has nothing left to
            // allocate.
            await SetAsync(connection, transaction, "FINANCE_PAYMENT", guid, token, ("status", "cancelled"), ("allocatedSum", 0L), ("unallocated", 0L));
            // Each charge that was touched is recomputed. RecomputeChargeAsync also leaves out the
            // allocations of cancelled payments.
            foreach (var charge in charges) await RecomputeChargeAsync(connection, transaction, charge, token);
        });

    /// <summary>Allocates part of a posted payment to a charge of the same payer.</summary>
    public Task<Payment> AllocateAsync(string paymentGuid, string chargeGuid, long sum, string? note, string actorGuid, string databasePath)
    {
        // The allocation guid is made before the write and sent in the command payload, so the
        // queued command and the local row share it.
        var allocation = Guid.NewGuid().ToString();
        return PaymentCommandAsync(paymentGuid, databasePath, "allocate",
            new Dictionary<string, object?> { ["charge"] = chargeGuid, ["sum"] = sum, ["note"] = note, ["allocation"] = allocation },
            async (connection, transaction, payment, token) =>
            {
                // The checks run in this order: posted payment, positive sum, within the payment's
                // unallocated rest, charge found and active, within the charge's remaining debt,
                // same payer.
                if (payment.Status != "posted") throw new FinanceWriteException("Разнести можно только проведённый платёж.");
                if (sum <= 0) throw new FinanceWriteException("Сумма разнесения должна быть больше нуля.");
                if (sum > payment.Unallocated)
                    throw new FinanceWriteException($"Сумма больше неразнесённого остатка платежа ({FinanceMoney.Format(payment.Unallocated)}).");
                var charge = (await LoadChargesAsync(connection, transaction, " AND c.guid = $filter COLLATE NOCASE", chargeGuid, token)).FirstOrDefault()
                    ?? throw new FinanceWriteException("Начисление не найдено.");
                if (charge.Status != "active") throw new FinanceWriteException("Начисление не действует.");
                if (sum > charge.Remaining) throw new FinanceWriteException($"Сумма больше долга по начислению ({FinanceMoney.Format(charge.Remaining)}).");
                // The charge's payer must be the payment's credited party, or its customer when no
                // credited party is set.
                if (!AgreementRules.SameGuid(charge.PayerGuid, payment.CreditedPartyGuid ?? payment.CustomerGuid))
                    throw new FinanceWriteException("Начисление другого плательщика: платёж гасит обязательства только своего плательщика.");
                await LocalRows.InsertAsync(connection, transaction, "FINANCE_ALLOCATION", RowKind.Root, new Dictionary<string, object?>
                {
                    ["guid"] = allocation, ["paymentGuid"] = paymentGuid, ["chargeGuid"] = chargeGuid, ["sum"] = sum, ["note"] = note,
                }, actorGuid, token);
                // Example: a posted payment of 10000 with nothing allocated and a 6000 charge.
                // Allocating 6000 leaves the payment with 6000 allocated and 4000 unallocated, and
                // the charge with 6000 paid, 0 outstanding and state "paid".
                await RecomputePaymentAsync(connection, transaction, paymentGuid, token);
                await RecomputeChargeAsync(connection, transaction, chargeGuid, token);
            });
    }

    /// <summary>Removes the payment's allocation to the charge.</summary>
    public Task<Payment> ReleaseAsync(string paymentGuid, string chargeGuid, string actorGuid, string databasePath) =>
        PaymentCommandAsync(paymentGuid, databasePath, "release", new Dictionary<string, object?> { ["charge"] = chargeGuid },
            async (connection, transaction, payment, token) =>
            {
                // The payment's status is not checked here. Every live allocation of this payment
                // to the charge is hidden, and a pair with none is refused.
                if ((await ReleaseAllocationsAsync(connection, transaction, paymentGuid, chargeGuid, token)).Count == 0)
                    throw new FinanceWriteException("Этот платёж не разнесён на начисление.");
                await RecomputePaymentAsync(connection, transaction, paymentGuid, token);
                await RecomputeChargeAsync(connection, transaction, chargeGuid, token);
            });

    private async Task<Payment> PaymentCommandAsync(string guid, string databasePath, string command, Dictionary<string, object?> payload,
        Func<SqliteConnection, SqliteTransaction, Payment, CancellationToken, Task> apply)
    {
        await LocalRows.WriteAsync(databasePath, async (connection, transaction, token) =>
        {
            // The payment is loaded inside the transaction, so apply checks against current totals
            // and status.
            var payment = (await LoadPaymentsAsync(connection, transaction, guid, token)).FirstOrDefault() ?? throw new FinanceWriteException("Платёж не найден.");
            // An exception thrown by apply ends the write before any command is queued.
            await apply(connection, transaction, payment, token);
            // The command and its payload are queued in the same transaction as the local change
            // they describe.
            await FinanceCommandStore.EnqueueAsync(connection, transaction, "payment", "FINANCE_PAYMENT", guid, command, payload, token);
            return true;
        });
        Raise();
        return await PaymentAsync(databasePath, guid);
    }

    /// <summary>
    /// First throws InvalidOperationException if no live payment with that guid is found on the
    /// path.
    /// </summary>
    private static async Task<Payment> PaymentAsync(string databasePath, string guid) =>
        (await LocalRows.ReadAsync(databasePath, (connection, token) => LoadPaymentsAsync(connection, null, guid, token))).First();

    /// <summary>Hides a payment's allocations (to one charge or all); returns the charges they were on.</summary>
    private static async Task<List<string>> ReleaseAllocationsAsync(SqliteConnection connection, SqliteTransaction transaction, string paymentGuid, string? chargeGuid, CancellationToken token)
    {
        // $charge is always bound but is used only when a charge guid is given; without one, all
        // of the payment's live allocations match.
        var rows = await LocalRows.QueryAsync(connection, transaction,
            "SELECT guid, chargeGuid FROM FINANCE_ALLOCATION WHERE paymentGuid = $payment COLLATE NOCASE AND COALESCE(isDeleted, 0) = 0"
            + (chargeGuid is null ? ";" : " AND chargeGuid = $charge COLLATE NOCASE;"),
            row => (Guid: row.Str("guid"), Charge: row.Str("chargeGuid")), token, ("$payment", paymentGuid), ("$charge", chargeGuid));
        // Allocations are hidden through SetAsync, which does not mark them changed; the queued
        // command carries the release.
        foreach (var row in rows) await SetAsync(connection, transaction, "FINANCE_ALLOCATION", row.Guid, token, ("isDeleted", 1L));
        // Each charge appears once, ignoring case, so it is recomputed once.
        return rows.Select(row => row.Charge).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static async Task RecomputePaymentAsync(SqliteConnection connection, SqliteTransaction transaction, string guid, CancellationToken token)
    {
        // The allocated total is the sum of the payment's live allocations, or 0 when there are
        // none; unallocated is the stored sum minus that total.
        var allocated = Convert.ToInt64(await LocalRows.ScalarAsync(connection, transaction,
            "SELECT COALESCE(SUM(sum), 0) FROM FINANCE_ALLOCATION WHERE paymentGuid = $guid COLLATE NOCASE AND COALESCE(isDeleted, 0) = 0;", token, ("$guid", guid)));
        await LocalRows.ExecuteAsync(connection, transaction,
            "UPDATE FINANCE_PAYMENT SET allocatedSum = $allocated, unallocated = COALESCE(sum, 0) - $allocated WHERE guid = $guid COLLATE NOCASE;", token,
            ("$allocated", allocated), ("$guid", guid));
    }

    private static async Task RecomputeChargeAsync(SqliteConnection connection, SqliteTransaction transaction, string guid, CancellationToken token)
    {
        // Only live allocations from payments that are not cancelled count as paid.
        var paid = Convert.ToInt64(await LocalRows.ScalarAsync(connection, transaction, """
            SELECT COALESCE(SUM(a.sum), 0) FROM FINANCE_ALLOCATION a JOIN FINANCE_PAYMENT p ON p.guid = a.paymentGuid COLLATE NOCASE
             WHERE a.chargeGuid = $guid COLLATE NOCASE AND COALESCE(a.isDeleted, 0) = 0 AND COALESCE(p.status, '') <> 'cancelled';
            """, token, ("$guid", guid)));
        // Example: sum 10000 with 2500 paid gives outstanding 7500 and "partial". Nothing paid
        // gives "open". Paying 10000 or more gives "paid", with outstanding 0 or below.
        await LocalRows.ExecuteAsync(connection, transaction, """
            UPDATE FINANCE_CHARGE SET paidSum = $paid, outstanding = COALESCE(sum, 0) - $paid,
                   state = CASE WHEN $paid = 0 THEN 'open' WHEN $paid >= COALESCE(sum, 0) THEN 'paid' ELSE 'partial' END
             WHERE guid = $guid COLLATE NOCASE;
            """, token, ("$paid", paid), ("$guid", guid));
    }

    /// <summary>Writes server-kept columns of a row as this computer sees them, without marking it changed.</summary>
    private static Task<int> SetAsync(SqliteConnection connection, SqliteTransaction transaction, string table, string guid, CancellationToken token,
        params (string Column, object? Value)[] values) =>
        LocalRows.ExecuteAsync(connection, transaction,
            $"UPDATE \"{table}\" SET {string.Join(", ", values.Select((value, i) => $"\"{value.Column}\" = $v{i}"))} WHERE guid = $guid COLLATE NOCASE;", token,
            [.. values.Select((value, i) => ("$v" + i, value.Value)), ("$guid", guid)]);

    // ---------------------------------------------------------------- invoices and acts

    public Task<IReadOnlyList<Invoice>> ListInvoicesAsync(CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync<IReadOnlyList<Invoice>>(Path, async (connection, token) => await LoadInvoicesAsync(connection, null, null, token), cancellationToken);

    public Task<IReadOnlyList<Act>> ListActsAsync(CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync<IReadOnlyList<Act>>(Path, async (connection, token) => await LoadActsAsync(connection, null, null, token), cancellationToken);

    /// <summary>
    /// {0} is the charge column that links to the document and {1} is the document table. The
    /// totals count only live charges linked to the document. The payer comes from one linked
    /// charge, with LIMIT 1 and no ORDER BY, so which charge is used is not fixed.
    /// </summary>
    private const string DocumentSql = """
        SELECT d.*, a.number AS agreementNumber,
               (SELECT COALESCE(SUM(c.sum), 0) FROM FINANCE_CHARGE c WHERE c.{0} = d.guid AND COALESCE(c.isDeleted, 0) = 0) AS chargesSum,
               (SELECT COALESCE(SUM(c.paidSum), 0) FROM FINANCE_CHARGE c WHERE c.{0} = d.guid AND COALESCE(c.isDeleted, 0) = 0) AS chargesPaid,
               (SELECT c.payerGuid FROM FINANCE_CHARGE c WHERE c.{0} = d.guid AND COALESCE(c.isDeleted, 0) = 0 LIMIT 1) AS payer
          FROM {1} d LEFT JOIN FINANCE_AGREEMENT a ON a.guid = d.agreementGuid COLLATE NOCASE
         WHERE COALESCE(d.isDeleted, 0) = 0
        """;

    /// <summary>
    /// A stored sum above zero is shown; otherwise the sum of linked charges is used. The paid
    /// figure comes from the linked charges' paid sums.
    /// </summary>
    private static async Task<List<Invoice>> LoadInvoicesAsync(SqliteConnection connection, SqliteTransaction? transaction, string? guid, CancellationToken token)
    {
        var people = await PeopleAsync(connection, token, transaction);
        return await LocalRows.QueryAsync(connection, transaction,
            string.Format(DocumentSql, "invoiceGuid", "FINANCE_INVOICE") + (guid is null ? "" : " AND d.guid = $guid COLLATE NOCASE") + " ORDER BY COALESCE(d.date, '') DESC, d.rowid DESC;",
            row => new Invoice
            {
                Guid = row.Str("guid"), Number = row.Text("number"), AgreementGuid = row.Text("agreementGuid"), AgreementNumber = row.Text("agreementNumber"),
                OwnerGuid = row.Text("ownerGuid"), Date = row.Date("date"), DueDate = row.Date("dueDate"), Currency = row.Text("currency"),
                Status = row.Text("status") ?? "draft", Sum = row.Long("sum") is { } sum && sum > 0 ? sum : row.Long("chargesSum") ?? 0,
                PaidSum = row.Long("chargesPaid") ?? 0, Payer = row.Text("payer") is { } payer ? people.GetValueOrDefault(payer) : null,
            }, token, ("$guid", guid));
    }

    /// <summary>
    /// Acts use the same query through actGuid, carry no paid figure, and read SignedAt from the
    /// row.
    /// </summary>
    private static async Task<List<Act>> LoadActsAsync(SqliteConnection connection, SqliteTransaction? transaction, string? guid, CancellationToken token)
    {
        var people = await PeopleAsync(connection, token, transaction);
        return await LocalRows.QueryAsync(connection, transaction,
            string.Format(DocumentSql, "actGuid", "FINANCE_ACT") + (guid is null ? "" : " AND d.guid = $guid COLLATE NOCASE") + " ORDER BY COALESCE(d.date, '') DESC, d.rowid DESC;",
            row => new Act
            {
                Guid = row.Str("guid"), Number = row.Text("number"), AgreementGuid = row.Text("agreementGuid"), AgreementNumber = row.Text("agreementNumber"),
                OwnerGuid = row.Text("ownerGuid"), Date = row.Date("date"), Currency = row.Text("currency"), Status = row.Text("status") ?? "draft",
                Sum = row.Long("sum") is { } sum && sum > 0 ? sum : row.Long("chargesSum") ?? 0, SignedAt = row.Date("signedAt"),
                Payer = row.Text("payer") is { } payer ? people.GetValueOrDefault(payer) : null,
            }, token, ("$guid", guid));
    }

    /// <summary>
    /// Both draft savers share SaveDocumentAsync and read the result back from the written path.
    /// </summary>
    public async Task<Invoice> SaveInvoiceDraftAsync(FinanceDocumentDraft draft, string actorGuid, string databasePath, bool isNew = true)
    {
        var guid = await SaveDocumentAsync("FINANCE_INVOICE", "invoiceGuid", draft, actorGuid, databasePath, isNew);
        return (await LocalRows.ReadAsync(databasePath, (connection, token) => LoadInvoicesAsync(connection, null, guid, token))).First();
    }

    public async Task<Act> SaveActDraftAsync(FinanceDocumentDraft draft, string actorGuid, string databasePath, bool isNew = true)
    {
        var guid = await SaveDocumentAsync("FINANCE_ACT", "actGuid", draft, actorGuid, databasePath, isNew);
        return (await LocalRows.ReadAsync(databasePath, (connection, token) => LoadActsAsync(connection, null, guid, token))).First();
    }

    /// <summary>
    /// A draft document of active charges of one payer that no other live document holds; the
    /// charges are linked to it (the document, not the charges, is marked changed).
    /// </summary>
    private async Task<string> SaveDocumentAsync(string table, string link, FinanceDocumentDraft draft, string actorGuid, string databasePath, bool isNew)
    {
        // An empty selection is refused before the write opens.
        if (draft.ChargeGuids.Count == 0) throw new FinanceWriteException("Выберите начисления для документа.");
        var guid = isNew || string.IsNullOrWhiteSpace(draft.Guid) ? Guid.NewGuid().ToString() : draft.Guid;
        await LocalRows.WriteAsync(databasePath, async (connection, transaction, token) =>
        {
            // An edited document must exist, be live and still count as a draft, which includes a
            // blank status.
            if (!isNew)
            {
                var status = await LocalRows.ScalarAsync(connection, transaction, $"SELECT status FROM {table} WHERE guid = $guid COLLATE NOCASE AND COALESCE(isDeleted, 0) = 0;",
                    token, ("$guid", guid)) as string ?? throw new FinanceWriteException("Документ не найден.");
                if (!FinanceDocStatusCodes.IsDraft(status)) throw new FinanceWriteException("Изменить можно только черновик.");
            }
            var charges = new List<Charge>();
            // Repeated guids are loaded once, and any missing or hidden charge stops the save.
            foreach (var chargeGuid in draft.ChargeGuids.Distinct(StringComparer.OrdinalIgnoreCase))
                charges.Add((await LoadChargesAsync(connection, transaction, " AND c.guid = $filter COLLATE NOCASE", chargeGuid, token)).FirstOrDefault()
                    ?? throw new FinanceWriteException("Начисление не найдено."));
            if (charges.Any(item => item.Status != "active")) throw new FinanceWriteException("В документ входят только действующие начисления.");
            // A null payer counts as "", so charges that all lack a payer can be grouped together,
            // but mixing charges with and without a payer is refused.
            if (charges.Select(item => item.PayerGuid ?? "").Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
                throw new FinanceWriteException("Документ собирается из начислений одного плательщика.");
            foreach (var charge in charges)
            {
                // The holder is the document of this same kind, so an invoice check ignores act
                // links and an act check ignores invoice links.
                var holder = link == "invoiceGuid" ? charge.InvoiceGuid : charge.ActGuid;
                // Charges with no holder, or held by this same document, pass.
                if (holder is null || AgreementRules.SameGuid(holder, guid)) continue;
                // A cancelled, hidden or missing holder releases the charge; for a hidden or
                // missing holder, ScalarAsync yields no string and holderStatus is null.
                var holderStatus = await LocalRows.ScalarAsync(connection, transaction, $"SELECT status FROM {table} WHERE guid = $guid COLLATE NOCASE AND COALESCE(isDeleted, 0) = 0;",
                    token, ("$guid", holder)) as string;
                if (holderStatus is not null and not "cancelled") throw new FinanceWriteException($"«{charge.Title}» уже входит в другой документ.");
            }
            // When the draft gives no agreement, it is the one guid all the charges share; when it
            // gives no owner, the first non-null owner is used. The date defaults to today and the
            // currency to RUB. The sum is the total of the charges' full sums, not what is still
            // unpaid.
            var values = new Dictionary<string, object?>
            {
                ["agreementGuid"] = draft.AgreementGuid ?? charges.Select(item => item.AgreementGuid).Distinct().SingleOrDefault(),
                ["ownerGuid"] = draft.OwnerGuid ?? charges.Select(item => item.OwnerGuid).FirstOrDefault(owner => owner is not null),
                ["date"] = LocalRows.DateText(draft.Date ?? DateOnly.FromDateTime(DateTime.Today)), ["currency"] = draft.Currency ?? "RUB",
                ["sum"] = charges.Sum(item => item.Sum),
            };
            // Only invoices have a due date, and it may be null.
            if (table == "FINANCE_INVOICE") values["dueDate"] = LocalRows.DateText(draft.DueDate);
            // A new document starts as a draft.
            if (isNew)
            {
                values["guid"] = guid;
                values["status"] = "draft";
                await LocalRows.InsertAsync(connection, transaction, table, RowKind.Root, values, actorGuid, token);
            }
            else await LocalRows.UpdateAsync(connection, transaction, table, RowKind.Root, guid, values, actorGuid, token);
            // Every charge is unlinked from this document and the chosen ones are linked again, so
            // charges dropped from the draft are freed. A draft holding A and B, saved with B and
            // C, leaves A unlinked and B and C linked. These direct updates do not mark the
            // charges changed.
            await LocalRows.ExecuteAsync(connection, transaction, $"UPDATE FINANCE_CHARGE SET {link} = NULL WHERE {link} = $guid COLLATE NOCASE;", token, ("$guid", guid));
            foreach (var charge in charges)
                await LocalRows.ExecuteAsync(connection, transaction, $"UPDATE FINANCE_CHARGE SET {link} = $guid WHERE guid = $charge COLLATE NOCASE;", token,
                    ("$guid", guid), ("$charge", charge.Guid));
            return true;
        });
        Raise();
        return guid;
    }

    /// <summary>
    /// Only a draft invoice can be issued; IssueActAsync applies the same rule to acts.
    /// </summary>
    public async Task<Invoice> IssueInvoiceAsync(string guid, string actorGuid, string databasePath) =>
        await DocumentCommandAsync("FINANCE_INVOICE", "invoice", guid, databasePath, "issue", status => FinanceDocStatusCodes.IsDraft(status) ? null : "Выставить можно только черновик.",
            [("status", "issued")], (connection, token) => LoadInvoicesAsync(connection, null, guid, token));

    public async Task<Act> IssueActAsync(string guid, string actorGuid, string databasePath) =>
        await DocumentCommandAsync("FINANCE_ACT", "act", guid, databasePath, "issue", status => FinanceDocStatusCodes.IsDraft(status) ? null : "Выставить можно только черновик.",
            [("status", "issued")], (connection, token) => LoadActsAsync(connection, null, guid, token));

    /// <summary>
    /// An act can be signed only after it is issued, and the signing date is today.
    /// </summary>
    public async Task<Act> SignActAsync(string guid, string actorGuid, string databasePath) =>
        await DocumentCommandAsync("FINANCE_ACT", "act", guid, databasePath, "sign", status => status == "issued" ? null : "Подписать можно только выставленный акт.",
            [("status", "signed"), ("signedAt", LocalRows.DateText(DateOnly.FromDateTime(DateTime.Today)))], (connection, token) => LoadActsAsync(connection, null, guid, token));

    /// <summary>Cancels the invoice; its charges can be billed again.</summary>
    public async Task<Invoice> CancelInvoiceAsync(string guid, string actorGuid, string databasePath) =>
        await DocumentCommandAsync("FINANCE_INVOICE", "invoice", guid, databasePath, "cancel", status => status == "cancelled" ? "Счёт уже отменён." : null,
            [("status", "cancelled")], (connection, token) => LoadInvoicesAsync(connection, null, guid, token), "invoiceGuid");

    /// <summary>
    /// Cancelling an act clears actGuid on its charges, so they can go into another act.
    /// </summary>
    public async Task<Act> CancelActAsync(string guid, string actorGuid, string databasePath) =>
        await DocumentCommandAsync("FINANCE_ACT", "act", guid, databasePath, "cancel", status => status == "cancelled" ? "Акт уже отменён." : null,
            [("status", "cancelled")], (connection, token) => LoadActsAsync(connection, null, guid, token), "actGuid");

    private async Task<T> DocumentCommandAsync<T>(string table, string kind, string guid, string databasePath, string command, Func<string, string?> refuse,
        (string, object?)[] values, Func<SqliteConnection, CancellationToken, Task<List<T>>> load, string? unlink = null)
    {
        await LocalRows.WriteAsync(databasePath, async (connection, transaction, token) =>
        {
            // A null status reads as draft, and a missing or hidden document is refused.
            var status = await LocalRows.ScalarAsync(connection, transaction, $"SELECT COALESCE(status, 'draft') FROM {table} WHERE guid = $guid COLLATE NOCASE AND COALESCE(isDeleted, 0) = 0;",
                token, ("$guid", guid)) as string ?? throw new FinanceWriteException("Документ не найден.");
            // refuse returns the reason to stop, or null to go on.
            if (refuse(status) is { } problem) throw new FinanceWriteException(problem);
            // Status columns are written with SetAsync, so the document is not marked changed; the
            // queued command carries the change.
            await SetAsync(connection, transaction, table, guid, token, values);
            // Only the cancel commands pass unlink, which frees the document's charges.
            if (unlink is not null)
                await LocalRows.ExecuteAsync(connection, transaction, $"UPDATE FINANCE_CHARGE SET {unlink} = NULL WHERE {unlink} = $guid COLLATE NOCASE;", token, ("$guid", guid));
            // Document commands queue an empty payload; the kind, table, guid and command name
            // identify them.
            await FinanceCommandStore.EnqueueAsync(connection, transaction, kind, table, guid, command, new Dictionary<string, object?>(), token);
            return true;
        });
        Raise();
        // load reads through the path that was written.
        return (await LocalRows.ReadAsync(databasePath, load)).First();
    }

    // ---------------------------------------------------------------- reports

    /// <summary>What each client owes on active charges, what is overdue, their advance, and the aging.</summary>
    public Task<ReceivablesSnapshot> ListReceivablesAsync(CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync(Path, async (connection, token) =>
        {
            // Ages are counted from today's local date.
            var today = DateOnly.FromDateTime(DateTime.Today);
            // Only active charges with debt left count.
            var charges = (await LoadChargesAsync(connection, null, " AND c.status = 'active'", null, token)).Where(item => item.Remaining > 0).ToList();
            // Posted payments not marked "out" that still have money unallocated count as
            // advances; a null direction counts as incoming.
            var payments = (await LoadPaymentsAsync(connection, null, null, token)).Where(item => item.Status == "posted" && item.Direction != "out" && item.Unallocated > 0).ToList();
            var people = await PeopleAsync(connection, token);
            // A client is the payer of an unpaid charge, or the credited party (else the customer)
            // of such a payment. Blank guids are dropped and repeats that differ only in case
            // merge.
            var clients = charges.Select(item => item.PayerGuid ?? "").Concat(payments.Select(item => item.CreditedPartyGuid ?? item.CustomerGuid ?? ""))
                .Where(guid => guid.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);
            // A client with only an advance gets a row with a zero total. Rows are sorted by debt,
            // then by advance.
            var rows = clients.Select(client =>
            {
                var owed = charges.Where(item => AgreementRules.SameGuid(item.PayerGuid, client)).ToList();
                return new ReceivableRow
                {
                    Id = client, ClientGuid = client, ClientName = NameOf(people, client) ?? "—", ClientAvatarUrl = people.GetValueOrDefault(client)?.AvatarUrl,
                    Total = owed.Sum(item => item.Remaining), Overdue = owed.Where(item => item.IsOverdue).Sum(item => item.Remaining), ChargeCount = owed.Count,
                    Advance = payments.Where(item => AgreementRules.SameGuid(item.CreditedPartyGuid ?? item.CustomerGuid, client)).Sum(item => item.Unallocated),
                };
            }).OrderByDescending(row => row.Total).ThenByDescending(row => row.Advance).ToList();
            // Days past due are today's day number minus the due date's, and both ends of each
            // range count: a due date 30 days ago falls in 1–30, and 31 days ago in 31–60. Charges
            // without a due date fall in none of the day buckets.
            long Bucket(int from, int to) => charges.Where(item => item.DueDate is { } due && today.DayNumber - due.DayNumber >= from && today.DayNumber - due.DayNumber <= to).Sum(item => item.Remaining);
            return new ReceivablesSnapshot
            {
                Rows = rows,
                Total = charges.Sum(item => item.Remaining),
                Overdue = charges.Where(item => item.IsOverdue).Sum(item => item.Remaining),
                UnpaidChargeCount = charges.Count,
                Aging =
                [
                    new() { Name = "Срок не наступил", Sum = charges.Where(item => !item.IsOverdue).Sum(item => item.Remaining) },
                    new() { Name = "1–30 дней", Sum = Bucket(1, 30) },
                    new() { Name = "31–60 дней", Sum = Bucket(31, 60) },
                    new() { Name = "61–90 дней", Sum = Bucket(61, 90) },
                    new() { Name = "Более 90 дней", Sum = Bucket(91, int.MaxValue) },
                ],
            };
        }, cancellationToken);

    /// <summary>Active charges not yet in an invoice, one row per agreement and payer.</summary>
    public Task<IReadOnlyList<BillingQueueRow>> ListBillingQueueAsync(CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync<IReadOnlyList<BillingQueueRow>>(Path, async (connection, token) =>
        {
            // Active charges not yet in any invoice, whether paid or not.
            var charges = await LoadChargesAsync(connection, null, " AND c.status = 'active' AND c.invoiceGuid IS NULL", null, token);
            // Groups by agreement and payer, with null as "". Groups are ordered by their earliest
            // due date, and groups without any due date come last.
            return charges.GroupBy(item => (Agreement: item.AgreementGuid ?? "", Payer: item.PayerGuid ?? ""))
                .OrderBy(group => group.Min(item => item.DueDate) ?? DateOnly.MaxValue)
                .Select(group =>
                {
                    var items = group.ToList();
                    // The period starts at the earliest period start; a charge without one counts
                    // from its local creation date.
                    var from = items.Min(item => item.PeriodStart ?? (item.CreatedAt is { } created ? DateOnly.FromDateTime(created.LocalDateTime) : null));
                    // The period ends at the latest period end; a charge without one counts its
                    // period start. With no end at all, the label repeats the start.
                    var to = items.Max(item => item.PeriodEnd ?? item.PeriodStart);
                    var due = items.Min(item => item.DueDate);
                    return new BillingQueueRow
                    {
                        Id = group.Key.Agreement + "|" + group.Key.Payer, AgreementGuid = group.Key.Agreement.Length == 0 ? null : group.Key.Agreement,
                        PayerGuid = group.Key.Payer.Length == 0 ? null : group.Key.Payer, ChargeGuids = items.Select(item => item.Guid).ToList(),
                        Title = items[0].AgreementTitle ?? "Без соглашения", PayerName = items[0].PayerName ?? "—", PayerAvatarUrl = items[0].PayerAvatarUrl,
                        Sum = items.Sum(item => item.Sum), Paid = items.Sum(item => item.PaidSum),
                        PeriodLabel = from is null && to is null ? "—" : $"{Labels.Date(from)} — {Labels.Date(to ?? from)}",
                        DateLabel = Labels.Date(items.Min(item => item.CreatedAt is { } created ? DateOnly.FromDateTime(created.LocalDateTime) : (DateOnly?)null)),
                        DueLabel = due is null ? "срок не задан" : "до " + Labels.Date(due),
                    };
                }).ToList();
        }, cancellationToken);

    // ---------------------------------------------------------------- shared

    private static async Task<Dictionary<string, Person>> PeopleAsync(SqliteConnection connection, CancellationToken token, SqliteTransaction? transaction = null) =>
        (await LocalRows.QueryAsync(connection, transaction, $"SELECT {LocalPersonService.Columns} FROM PERSON_DATA p;", LocalPersonService.Read, token))
        .ToDictionary(person => person.Guid, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null when the guid is null or matches no person; callers then show "—" or nothing.
    /// </summary>
    private static string? NameOf(Dictionary<string, Person> people, string? guid) =>
        guid is not null && people.TryGetValue(guid, out var person) ? person.DisplayName : null;

    /// <summary>
    /// Handlers run synchronously on the thread that finished the write.
    /// </summary>
    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);
}

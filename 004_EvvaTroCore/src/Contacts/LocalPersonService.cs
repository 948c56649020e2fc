/*
 * Reads and writes contact cards in the SQLite file of the open workspace through the LocalRows
 * helpers. ListAsync loads every live PERSON_DATA row and every live PERSON_CONTACT row in one
 * read, attaches the channels to their persons by guid and sorts the result by display name.
 * CreateAsync and SaveAsync validate first. They then store the card fields and rewrite its
 * channels in one write callback, raise Changed, and return the card reloaded from the full list.
 * DeleteAsync soft-deletes the card row. Changed is raised only after the write has returned, so
 * an exception thrown inside the write skips the event.
 */
using EvvaTro.Core.Workspace;
using Microsoft.Data.Sqlite;

namespace EvvaTro.Core.Contacts;

/// <summary>
/// Contacts of the open workspace: PERSON_DATA, with phones and e-mails in PERSON_CONTACT.
/// </summary>
public sealed class LocalPersonService
{
    /// <summary>
    /// A single shared instance that holds no workspace; each call resolves the file path from
    /// LocalWorkspace.Current, so it follows whichever workspace is open.
    /// </summary>
    public static LocalPersonService Current { get; } = new();

    /// <summary>
    /// Carries no details of what changed, so a subscriber has to reload the list.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Every column is prefixed with the alias p, so a query using this list has to name
    /// PERSON_DATA as p; Read expects exactly these column names.
    /// </summary>
    internal const string Columns = "p.guid, p.typeNum, p.fullName, p.lastName, p.firstName, p.secondName, p.publicName, p.opfCode, p.countryName, "
        + "p.inn, p.ogrn, p.birthDate, p.birthPlace, p.notes, p.avatarURL";

    public Task<IReadOnlyList<Person>> ListAsync(CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync<IReadOnlyList<Person>>(LocalWorkspace.Current.FilePath, async (connection, token) =>
        {
            // COALESCE counts a null isDeleted as live, so only rows flagged 1 are left out.
            var people = await LocalRows.QueryAsync(connection, null, $"SELECT {Columns} FROM PERSON_DATA p WHERE COALESCE(p.isDeleted, 0) = 0;", Read, token);
            // Sorting flagged channels first and then by rowid fixes the order inside each
            // person's phone and e-mail lists.
            var channels = await LocalRows.QueryAsync(connection, null,
                "SELECT personGuid, channel, guid, value, kind, isPrimary, note FROM PERSON_CONTACT WHERE COALESCE(isDeleted, 0) = 0 ORDER BY isPrimary DESC, rowid;",
                row => (Person: row.Str("personGuid"), Channel: row.Str("channel"), Item: new ContactChannel
                {
                    Guid = row.Str("guid"), Value = row.Str("value"), Kind = row.Text("kind"), IsPrimary = row.Bool("isPrimary"), Note = row.Text("note"),
                }), token);
            // The case-insensitive lookup still attaches channels whose personGuid differs in
            // case; a person without channels gets empty lists, because a missing key yields an
            // empty sequence.
            var byPerson = channels.ToLookup(item => item.Person, StringComparer.OrdinalIgnoreCase);
            foreach (var person in people)
            {
                // Only the channel values "phone" and "email" are attached; rows with any other
                // channel value are read but end up in neither list.
                person.Phones = byPerson[person.Guid].Where(item => item.Channel == "phone").Select(item => item.Item).ToList();
                person.Emails = byPerson[person.Guid].Where(item => item.Channel == "email").Select(item => item.Item).ToList();
            }
            // Culture-aware Russian ordering that ignores case.
            var ru = StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), true);
            return people.OrderBy(person => person.DisplayName, ru).ToList();
        }, cancellationToken);

    /// <summary>
    /// Maps one row selected with Columns; typeNum goes through TypeOf, so unknown numbers read as
    /// Natural, and the stored fullName is kept as the last fallback of DisplayName.
    /// </summary>
    internal static Person Read(Row row) => new()
    {
        Guid = row.Str("guid"),
        Type = PersonNames.TypeOf(row.Long("typeNum")),
        FullName = row.Text("fullName"),
        LastName = row.Text("lastName"),
        FirstName = row.Text("firstName"),
        SecondName = row.Text("secondName"),
        PublicName = row.Text("publicName"),
        OpfCode = row.Text("opfCode"),
        CountryName = row.Text("countryName"),
        Inn = row.Text("inn"),
        Ogrn = row.Text("ogrn"),
        BirthDate = row.Date("birthDate"),
        BirthPlace = row.Text("birthPlace"),
        Notes = row.Text("notes"),
        AvatarUrl = row.Text("avatarURL"),
    };

    public async Task<Person> CreateAsync(Person person, string author)
    {
        // Validation comes before any write, so a card without a name never reaches the database.
        Validate(person);
        // The new guid is written back into the caller's object, so the insert, the channel rows
        // and the reload all use the same key.
        if (string.IsNullOrWhiteSpace(person.Guid)) person.Guid = Guid.NewGuid().ToString();
        await LocalRows.WriteAsync(LocalWorkspace.Current.FilePath, async (connection, transaction, token) =>
        {
            var values = Values(person);
            // Values omits the guid, because SaveAsync passes it to UpdateAsync separately; only
            // the insert adds it to the column map.
            values["guid"] = person.Guid;
            await LocalRows.InsertAsync(connection, transaction, "PERSON_DATA", RowKind.Root, values, author, token);
            await SaveChannelsAsync(connection, transaction, person, token);
            return true;
        });
        Changed?.Invoke(this, EventArgs.Empty);
        // Returns the stored form, with the recomputed fullName and without channels whose value
        // was blank; if the card can't be found, the caller's object comes back.
        return await GetAsync(person.Guid) ?? person;
    }

    /// <summary>Saves the card and replaces its channels; the avatar stays the server's.</summary>
    public async Task<Person> SaveAsync(Person person, string author)
    {
        Validate(person);
        await LocalRows.WriteAsync(LocalWorkspace.Current.FilePath, async (connection, transaction, token) =>
        {
            // The existence check runs on the same connection and transaction, before the update
            // and the channel rewrite, and throws from inside the write callback.
            if (!await LocalRows.ExistsAsync(connection, transaction, "PERSON_DATA", person.Guid, token))
                throw new PersonWriteException("Контакт не найден: возможно, он удалён.");
            await LocalRows.UpdateAsync(connection, transaction, "PERSON_DATA", RowKind.Root, person.Guid, Values(person), author, token);
            await SaveChannelsAsync(connection, transaction, person, token);
            return true;
        });
        Changed?.Invoke(this, EventArgs.Empty);
        return await GetAsync(person.Guid) ?? person;
    }

    /// <summary>Hides the card in this workspace; cases keep their links to it.</summary>
    public async Task DeleteAsync(string guid, string author)
    {
        // Only the PERSON_DATA row is flagged here; this call leaves the person's PERSON_CONTACT
        // rows as they are.
        await LocalRows.WriteAsync(LocalWorkspace.Current.FilePath, (connection, transaction, token) =>
            LocalRows.SoftDeleteAsync(connection, transaction, "PERSON_DATA", RowKind.Root, guid, author, token));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Goes through ListAsync, so a soft-deleted or unknown guid gives null, and the match ignores
    /// case.
    /// </summary>
    private async Task<Person?> GetAsync(string guid) =>
        (await ListAsync()).FirstOrDefault(item => string.Equals(item.Guid, guid, StringComparison.OrdinalIgnoreCase));

    private static void Validate(Person person)
    {
        // An organization needs a public name; a natural person needs a last name or a first name,
        // and a second name alone is not enough.
        if (person.Type == PersonType.Organization ? string.IsNullOrWhiteSpace(person.PublicName)
                : string.IsNullOrWhiteSpace(person.LastName) && string.IsNullOrWhiteSpace(person.FirstName))
            throw new PersonWriteException(person.Type == PersonType.Organization ? "Укажите наименование организации." : "Укажите фамилию или имя.");
    }

    private static Dictionary<string, object?> Values(Person person)
    {
        // Blank strings are stored as null; all other values are trimmed.
        string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        // Fields of the other type are written as null, e.g. saving an organization sends null for
        // lastName, birthDate and birthPlace, and saving a natural person sends null for
        // publicName and opfCode.
        var natural = person.Type == PersonType.Natural;
        return new()
        {
            ["typeNum"] = (int)person.Type,
            ["fullName"] = PersonNames.Display(person.Type, person.LastName, person.FirstName, person.SecondName, person.PublicName, null),
            ["lastName"] = natural ? Clean(person.LastName) : null,
            ["firstName"] = natural ? Clean(person.FirstName) : null,
            ["secondName"] = natural ? Clean(person.SecondName) : null,
            ["publicName"] = natural ? null : Clean(person.PublicName),
            ["opfCode"] = natural ? null : Clean(person.OpfCode),
            ["countryName"] = Clean(person.CountryName),
            ["inn"] = Clean(person.Inn),
            ["ogrn"] = Clean(person.Ogrn),
            ["birthDate"] = natural ? LocalRows.DateText(person.BirthDate) : null,
            ["birthPlace"] = natural ? Clean(person.BirthPlace) : null,
            ["notes"] = Clean(person.Notes),
        };
    }

    private static async Task SaveChannelsAsync(SqliteConnection connection, SqliteTransaction transaction, Person person, CancellationToken token)
    {
        // All of the person's existing channels are marked deleted first; each current entry is
        // then upserted by guid with isDeleted reset. Channels dropped from the lists therefore
        // stay deleted, and kept ones are revived in place with the same guid.
        await LocalRows.ExecuteAsync(connection, transaction, "UPDATE PERSON_CONTACT SET isDeleted = 1 WHERE personGuid = $person COLLATE NOCASE;", token,
            ("$person", person.Guid));
        // Entries with blank values are skipped, so they remain deleted; an entry with a blank
        // guid gets a fresh guid on every save.
        foreach (var (channel, items) in new[] { ("phone", person.Phones), ("email", person.Emails) })
            foreach (var item in items.Where(item => !string.IsNullOrWhiteSpace(item.Value)))
                await LocalRows.ExecuteAsync(connection, transaction, """
                    INSERT INTO PERSON_CONTACT (guid, personGuid, channel, value, kind, isPrimary, note, isDeleted)
                    VALUES ($guid, $person, $channel, $value, $kind, $primary, $note, 0)
                    ON CONFLICT(guid) DO UPDATE SET personGuid = excluded.personGuid, channel = excluded.channel, value = excluded.value,
                        kind = excluded.kind, isPrimary = excluded.isPrimary, note = excluded.note, isDeleted = 0;
                    """, token, ("$guid", string.IsNullOrWhiteSpace(item.Guid) ? Guid.NewGuid().ToString() : item.Guid), ("$person", person.Guid),
                    ("$channel", channel), ("$value", item.Value.Trim()), ("$kind", item.Kind), ("$primary", item.IsPrimary ? 1 : 0), ("$note", item.Note));
    }
}

/*
 * Holds the in-memory shape of a contact card and its phone and e-mail channels, together with the
 * helpers that derive what is shown from them. Person's computed properties go through PersonNames
 * for the display name. They take the primary channel by its IsPrimary flag, falling back to the
 * first entry, and look up the legal form in OpfOption's fixed catalog. ContactChannelEditor edits
 * a channel list in place, so that a single value can stand for the primary phone or e-mail.
 * PersonAvatars turns a name into initials and a stable colour; none of these helpers read or
 * write storage.
 */
using System.Globalization;

namespace EvvaTro.Core.Contacts;

/// <summary>PERSON_DATA.typeNum.</summary>
public enum PersonType { Natural = 1, Organization = 2 }

/// <summary>A phone or e-mail of a person (PERSON_CONTACT).</summary>
public sealed class ContactChannel
{
    /// <summary>
    /// Each new channel gets a random guid right away, so an entry created in memory already has
    /// the key that SaveChannelsAsync upserts on.
    /// </summary>
    public string Guid { get; set; } = System.Guid.NewGuid().ToString();
    public string Value { get; set; } = "";
    public string? Kind { get; set; }
    public bool IsPrimary { get; set; }
    public string? Note { get; set; }
}

/// <summary>A person or organization (PERSON_DATA) with phones and e-mails.</summary>
public sealed class Person
{
    /// <summary>
    /// Empty until assigned; CreateAsync replaces a blank guid with a new one before inserting.
    /// </summary>
    public string Guid { get; set; } = "";
    public PersonType Type { get; set; } = PersonType.Natural;
    /// <summary>Kept by the server; computed locally on save for offline display.</summary>
    public string? FullName { get; set; }
    public string? LastName { get; set; }
    public string? FirstName { get; set; }
    public string? SecondName { get; set; }
    public string? PublicName { get; set; }
    public string? OpfCode { get; set; }
    public string? CountryName { get; set; }
    public string? Inn { get; set; }
    public string? Ogrn { get; set; }
    public DateOnly? BirthDate { get; set; }
    public string? BirthPlace { get; set; }
    public string? Notes { get; set; }
    public string? AvatarUrl { get; set; }
    public List<ContactChannel> Phones { get; set; } = [];
    public List<ContactChannel> Emails { get; set; } = [];

    /// <summary>
    /// For a natural person with LastName " Smith " and FirstName "Anna", this yields "Smith Anna";
    /// it never returns null.
    /// </summary>
    public string DisplayName => PersonNames.Display(Type, LastName, FirstName, SecondName, PublicName, FullName);
    public string KindLabel => Type == PersonType.Organization ? "Юр. лицо" : "Физ. лицо";
    public string? PrimaryPhone => Primary(Phones);
    public string? PrimaryEmail => Primary(Emails);
    /// <summary>
    /// Matches OpfCode first and only then a leading abbreviation in FullName; null when neither
    /// matches.
    /// </summary>
    public string? OpfLabel => OpfOption.Resolve(OpfCode, FullName)?.Label;
    public string? BirthLabel => BirthDate?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Takes the first flagged channel, else the first channel of any kind; a null or empty value
    /// gives null, so an empty list and an empty entry read the same, while a whitespace-only value
    /// is returned as it is.
    /// </summary>
    private static string? Primary(List<ContactChannel> channels) =>
        (channels.FirstOrDefault(item => item.IsPrimary) ?? channels.FirstOrDefault())?.Value is { Length: > 0 } value ? value : null;
}

internal static class PersonNames
{
    /// <summary>A natural person as "Фамилия Имя Отчество", an organization by its public name; never null.</summary>
    public static string Display(PersonType type, string? last, string? first, string? second, string? publicName, string? fullName)
    {
        // Joins the non-blank parts, trimmed, with single spaces in last, first, second order,
        // e.g. (" Smith ", null, "Anna") gives "Smith Anna"; all-blank parts give an empty string,
        // which FirstOf then skips.
        var natural = string.Join(' ', new[] { last, first, second }.Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part!.Trim()));
        // Each type prefers its own name, then the stored full name, then the other type's name,
        // so a card whose own fields are empty still shows something.
        var name = type == PersonType.Organization
            ? FirstOf(publicName, fullName, natural)
            : FirstOf(natural, fullName, publicName);
        return name ?? "Без имени";
    }

    /// <summary>
    /// Only 2 maps to Organization; null, 1 and every other number read as Natural.
    /// </summary>
    public static PersonType TypeOf(long? typeNum) => typeNum == 2 ? PersonType.Organization : PersonType.Natural;

    /// <summary>
    /// First non-blank value, trimmed; null when all values are null or whitespace.
    /// </summary>
    private static string? FirstOf(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
}

public static class ContactChannelEditor
{
    /// <summary>Sets the primary value, adds one when there is none, or removes it for a blank value.</summary>
    public static void UpdatePrimary(List<ContactChannel> channels, string? value)
    {
        // Picks the entry the same way Person.Primary does, so the edited entry is the one the
        // card displays.
        var primary = channels.FirstOrDefault(item => item.IsPrimary) ?? channels.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(value))
        {
            // A blank value removes just this one entry; the other channels stay in the list.
            if (primary is not null) channels.Remove(primary);
            return;
        }
        // With no entries, the new value goes to the front and is flagged, so it is primary both
        // by flag and by position.
        if (primary is null) channels.Insert(0, new ContactChannel { Value = value.Trim(), IsPrimary = true });
        else
        {
            primary.Value = value.Trim();
            // Setting the flag turns a first-entry fallback into an explicit primary.
            primary.IsPrimary = true;
        }
    }
}

/// <summary>Legal forms of organizations.</summary>
public sealed class OpfOption
{
    public string Code { get; init; } = "";
    public string Abbr { get; init; } = "";
    public string Name { get; init; } = "";
    public string Label => Abbr == Name ? Name : $"{Abbr} — {Name}";

    /// <summary>
    /// Resolve takes the first entry that matches. The name test appends a space to the
    /// abbreviation, so a name starting with "ПАО " does not match "АО".
    /// </summary>
    public static IReadOnlyList<OpfOption> Catalog { get; } =
    [
        new() { Code = "12300", Abbr = "ООО", Name = "Общество с ограниченной ответственностью" },
        new() { Code = "12267", Abbr = "АО", Name = "Акционерное общество" },
        new() { Code = "12247", Abbr = "ПАО", Name = "Публичное акционерное общество" },
        new() { Code = "50102", Abbr = "ИП", Name = "Индивидуальный предприниматель" },
        new() { Code = "65243", Abbr = "ГУП", Name = "Государственное унитарное предприятие" },
        new() { Code = "65242", Abbr = "МУП", Name = "Муниципальное унитарное предприятие" },
        new() { Code = "20400", Abbr = "ТСЖ", Name = "Товарищество собственников жилья" },
        new() { Code = "70400", Abbr = "НКО", Name = "Некоммерческая организация" },
    ];

    /// <summary>By code, then by the abbreviation the name starts with ("ООО …").</summary>
    public static OpfOption? Resolve(string? code, string? fullName) =>
        Catalog.FirstOrDefault(item => string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase))
        ?? (string.IsNullOrWhiteSpace(fullName) ? null
            : Catalog.FirstOrDefault(item => fullName.TrimStart().StartsWith(item.Abbr + " ", StringComparison.OrdinalIgnoreCase)));
}

public static class PersonAvatars
{
    /// <summary>
    /// Rgb indexes this array by hash modulo its length, so changing the count or order of the
    /// colours reassigns the colours of existing names.
    /// </summary>
    private static readonly (byte R, byte G, byte B)[] Palette =
    [
        (52, 121, 103), (0, 99, 177), (135, 100, 184), (194, 57, 179), (202, 80, 16),
        (16, 124, 16), (0, 120, 212), (142, 86, 46), (116, 77, 169), (3, 131, 135),
    ];

    /// <summary>The first letters of the first two words, upper-cased; "?" for a blank name.</summary>
    public static string Initials(string name)
    {
        // Each word gives its first letter or digit, so a quoted «Вектор» gives «В»; punctuation alone gives nothing.
        var letters = (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.FirstOrDefault(char.IsLetterOrDigit)).Where(letter => letter != default).ToList();
        // Keeps at most two letters, upper-cased in the current culture; e.g. "smith anna lee"
        // gives "SA".
        return letters.Count == 0 ? "?" : string.Concat(letters.Take(2).Select(letter => char.ToUpper(letter, CultureInfo.CurrentCulture)));
    }

    /// <summary>A colour from a fixed palette, the same for the same name.</summary>
    public static (byte R, byte G, byte B) Rgb(string name)
    {
        var hash = 17;
        // The name is trimmed and lower-cased before hashing, so " Anna" and "anna" get the same
        // colour; e.g. "ab" gives (17*31+97)*31+98 = 19442, and unchecked lets long names wrap
        // instead of throwing.
        foreach (var ch in (name ?? "").Trim().ToLowerInvariant()) hash = unchecked(hash * 31 + ch);
        // Masking the sign bit keeps the index non-negative after wrapping; 19442 % 10 = 2 picks
        // the third colour.
        return Palette[(hash & int.MaxValue) % Palette.Length];
    }
}

/// <summary>
/// Carries the text that the person service throws when validation fails or when a card to save no
/// longer exists.
/// </summary>
public sealed class PersonWriteException(string message) : Exception(message);

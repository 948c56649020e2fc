using Microsoft.Data.Sqlite;
using System.Text.Json.Nodes;

namespace EvvaTro.Soltedex;

/// <summary>
/// Сведения об учётной записи на сервере синхронизации.
/// </summary>
public sealed class SyncAccountInfo
{
    /// <summary>
    /// Required, so the account is never built without an identifier.
    /// </summary>
    public required string Guid { get; init; }

    public string FullName { get; init; } = "";

    public string? Role { get; init; }

    /// <summary>
    /// Defaults to active when the server sends no status.
    /// </summary>
    public bool IsActive { get; init; } = true;
}

/// <summary>
/// Хранение пары ключей доступа в памяти.
/// </summary>
public sealed class InMemorySyncTokenStore : ISyncTokenStore
{
    public string? AccessToken { get; set; }

    public string? RefreshToken { get; set; }

    /// <summary>
    /// Null means the expiry is unknown, not that the token never expires.
    /// </summary>
    public long? AccessTokenExpiresAt { get; set; }
}

/// <summary>
/// Сопоставление поля записи с ключами на сервере.
/// </summary>
public sealed class SyncFieldMap
{
    public SyncFieldMap(
        string serverKey,
        string column,
        SyncFieldKind kind,
        bool readOnly = false,
        bool writeOnly = false,
        bool omitUntilAuthoritative = false)
        : this([serverKey], column, kind, readOnly, writeOnly, omitUntilAuthoritative)
    {
    }

    public SyncFieldMap(
        IReadOnlyList<string> serverKeys,
        string column,
        SyncFieldKind kind,
        bool readOnly = false,
        bool writeOnly = false,
        bool omitUntilAuthoritative = false)
    {
        ServerKeys = serverKeys;
        Column = column;
        Kind = kind;
        IsReadOnly = readOnly;
        IsWriteOnly = writeOnly;
        OmitUntilAuthoritative = omitUntilAuthoritative;
    }

    public IReadOnlyList<string> ServerKeys { get; }

    public string Column { get; }

    public SyncFieldKind Kind { get; }

    public bool IsReadOnly { get; }

    /// <summary>Значение записывается, но в строке не возвращается.</summary>
    public bool IsWriteOnly { get; }

    public bool OmitUntilAuthoritative { get; }

    /// <summary>
    /// Writes always use the first key; the rest are only read, so the order of ServerKeys matters
    /// and the list must not be empty.
    /// </summary>
    public string WriteKey => ServerKeys[0];

    /// <summary>
    /// For these kinds an empty string stands for a cleared value; other kinds need a different
    /// clearing form.
    /// </summary>
    public bool ClearsWithEmptyString => Kind is SyncFieldKind.Text
        or SyncFieldKind.InlineText or SyncFieldKind.OwnedText
        or SyncFieldKind.Reference or SyncFieldKind.CustomValue;
}

/// <summary>
/// Правило приведения текстового ответа сервера к коду записи основного набора.
/// </summary>
public sealed class SyncInlineReference
{
    /// <summary>Ключ текстового поля в ответе сервера.</summary>
    public required string ServerKey { get; init; }

    /// <summary>Таблица, из которой берется код.</summary>
    public required string Table { get; init; }

    /// <summary>Поле кода в таблице.</summary>
    public required string CodeColumn { get; init; }

    /// <summary>Поле названия в таблице.</summary>
    public required string ValueColumn { get; init; }
}

/// <summary>
/// Подчиненная запись и поля ее уточнения.
/// </summary>
public sealed class SyncChildMapping
{
    /// <summary>Таблица копии.</summary>
    public required string Table { get; init; }

    /// <summary>Ключ списка подчиненных записей в записи сервера.</summary>
    public required string ServerKey { get; init; }

    /// <summary>Ключ списка при записи, когда сервер читает и принимает список под разными ключами.</summary>
    public string? WriteKey { get; init; }

    /// <summary>Поле в таблице, указывающее на запись-родителя.</summary>
    public required string ParentColumn { get; init; }

    public required IReadOnlyList<SyncFieldMap> Fields { get; init; }

    /// <summary>Другие ключи, под которыми сервер может вернуть тот же список.</summary>
    public IReadOnlyList<string> AlternateServerKeys { get; init; } = [];

    /// <summary>Сервер не возвращает строку в списке подчиненных записей после ее удаления.</summary>
    public bool OmitsDeletedRows { get; init; }

    /// <summary>Текстовые поля строки, по которым берется код записи основного набора.</summary>
    public IReadOnlyList<SyncInlineReference> InlineReferences { get; init; } = [];

    /// <summary>Поля копии без соответствия серверу.</summary>
    public IReadOnlyList<string> LocalOnlyColumns { get; init; } = [];

    /// <summary>Подчиненные записи внутри этой подчиненной записи.</summary>
    public IReadOnlyList<SyncChildMapping> Children { get; init; } = [];

    /// <summary>Ключ списка при записи.</summary>
    public string PayloadKey => WriteKey ?? ServerKey;

    /// <summary>
    /// The primary key comes first, then the alternates, in that order.
    /// </summary>
    public IEnumerable<string> ReadKeys => [ServerKey, .. AlternateServerKeys];
}

/// <summary>
/// Текстовое поле, закрепленное за подчиненной записью.
/// </summary>
public sealed class SyncOwnedNote
{
    /// <summary>Ключ в записи-владельце.</summary>
    public required string ServerKey { get; init; }

    /// <summary>Ключ владельца в присланной записи текста.</summary>
    public required string OwnerKey { get; init; }

    /// <summary>Ключ текста в присланной записи текста.</summary>
    public required string TextKey { get; init; }

    /// <summary>Поле текста в копии.</summary>
    public required string Column { get; init; }
}

/// <summary>
/// Текст документа, который строится из подчиненных записей.
/// </summary>
public sealed class SyncDocumentComposition
{
    /// <summary>Таблица подчиненных записей, по которым строится текст.</summary>
    public string Table { get; } = "FINANCE_CHARGE";

    /// <summary>Ключ списка подчиненных записей.</summary>
    public string PayloadKey { get; } = "charges";

    /// <summary>Поле копии, куда записывается текст документа.</summary>
    public required string Column { get; init; }
}

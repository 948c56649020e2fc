namespace EvvaTro.Soltedex;

/// <summary>
/// Учётные данные входа: логин с паролем или ключи API.
/// </summary>
public abstract record SyncCredentials
{
    /// <summary>Учётные данные не годятся для запроса доступа.</summary>
    public bool IsEmpty => this is Password { Login: var login, Secret: var secret }
        ? string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(secret)
        : this is ApiKeys { Key: var key, Secret: var secret2 }
            ? string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret2)
            : true;

    /// <summary>Вид учётных данных словами.</summary>
    public string KindDescription => this switch
    {
        Password => "логин и пароль",
        ApiKeys => "ключи API",
        _ => "учётные данные",
    };

    /// <summary>Поля формы запроса ключа доступа по OAuth 2.0.</summary>
    public IReadOnlyDictionary<string, string> TokenRequestForm => this switch
    {
        Password { Login: var login, Secret: var secret } => new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["login"] = login.Trim(),
            ["password"] = secret,
        },
        ApiKeys { Key: var key, Secret: var secret } => new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["api_key"] = key,
            ["api_secret"] = secret,
        },
        _ => throw new InvalidOperationException(),
    };

    /// <summary>Вход логином и паролем.</summary>
    public sealed record Password(string Login, string Secret) : SyncCredentials;

    /// <summary>Вход ключами API.</summary>
    public sealed record ApiKeys(string Key, string Secret) : SyncCredentials;
}

namespace EvvaTro.Soltedex;

/// <summary>
/// Операция исходящей очереди синхронизации, прочитанная из базы.
/// </summary>
public sealed class SyncOutboxOperation
{
    /// <summary>Стабильный идентификатор операции.</summary>
    public required string OperationId { get; init; }

    /// <summary>Вид сущности операции.</summary>
    public required string EntityKind { get; init; }

    /// <summary>GUID изменяемой записи.</summary>
    public required string EntityGuid { get; init; }

    /// <summary>Вид изменения.</summary>
    public required string Mutation { get; init; }

    /// <summary>Отправляемые данные записи.</summary>
    public required string Payload { get; init; }

    /// <summary>USN записи на момент формирования операции (или null).</summary>
    public int? BaseUsn { get; init; }

    /// <summary>Команда, связанная с изменением (или null).</summary>
    public string? Command { get; init; }

    /// <summary>Состояние операции (по умолчанию «pending»).</summary>
    public string State { get; init; } = "pending";

    /// <summary>Счетчик попыток отправки.</summary>
    public int Attempts { get; init; }

    /// <summary>Время первой попытки отправки (или null).</summary>
    public long? FirstAttemptAt { get; init; }
}

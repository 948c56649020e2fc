/*
 * Holds, for one resource, the number of items and pages pulled.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace EvvaTro.Soltedex;
public sealed class PullOutcome {
    public required string Resource { get; init; }
    public int Items { get; init; }
    public int Pages { get; init; }
}

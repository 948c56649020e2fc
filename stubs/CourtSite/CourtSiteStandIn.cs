// STAND-IN for the court websites; see Program.cs.
using System.Net;
using System.Text;
using System.Text.Json;

namespace EvvaTro.Stubs.CourtSite;

public sealed record CourtSiteOptions(int Port, string CasesFile)
{
    public static CourtSiteOptions Parse(string[] args)
    {
        string? Value(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault();
        return new CourtSiteOptions(int.Parse(Value("--port") ?? "5190"), Value("--cases") ?? "cases.json");
    }
}

public sealed record CourtParticipant(string Role, string Name);

public sealed record CourtHearing(string At, string Place, string Result);

public sealed record CourtCase(string Path, string Number, string Uid, string Court, string Judge, string Status, string Category,
    List<CourtParticipant> Participants, List<CourtHearing> Hearings);

public static class CourtSiteStandIn
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static WebApplication Build(CourtSiteOptions options)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{options.Port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.MapGet("/search", (HttpRequest request) =>
        {
            var uid = request.Query["uid"].ToString().Trim();
            var participant = request.Query["participant"].ToString().Trim();
            var found = Load(options).Where(item =>
                (uid.Length == 0 || string.Equals(item.Uid, uid, StringComparison.OrdinalIgnoreCase))
                && (participant.Length == 0 || item.Participants.Any(person => person.Name.Contains(participant, StringComparison.CurrentCultureIgnoreCase)))
                && (uid.Length > 0 || participant.Length > 0));
            var links = string.Concat(found.Select(item => $"<li><a class=\"case-link\" href=\"/{Encode(item.Path)}\">{Encode(item.Number)}</a></li>"));
            return Page("Результаты поиска", $"<h2>Результаты поиска</h2><ul>{links}</ul>");
        });
        app.MapGet("/{**path}", (string? path) =>
            Load(options).FirstOrDefault(item => string.Equals(item.Path.Trim('/'), path?.Trim('/'), StringComparison.OrdinalIgnoreCase)) is { } found
                ? Page("Дело № " + found.Number, Card(found))
                : Results.NotFound());
        return app;
    }

    private static List<CourtCase> Load(CourtSiteOptions options) =>
        JsonSerializer.Deserialize<List<CourtCase>>(File.ReadAllText(options.CasesFile), Json) ?? [];

    private static string Card(CourtCase item)
    {
        string Row(params string[] cells) => "<tr>" + string.Concat(cells.Select(cell => $"<td>{Encode(cell)}</td>")) + "</tr>";
        return $"<h1>Дело № {Encode(item.Number)}</h1>"
            + "<table class=\"case-fields\">"
            + Row("Уникальный идентификатор дела", item.Uid) + Row("Номер дела", item.Number) + Row("Суд", item.Court)
            + Row("Судья", item.Judge) + Row("Категория дела", item.Category) + Row("Текущее состояние", item.Status)
            + "</table><h2>Стороны</h2><table class=\"participants\">"
            + string.Concat(item.Participants.Select(person => Row(person.Role, person.Name)))
            + "</table><h2>Движение дела</h2><table class=\"hearings\">"
            + string.Concat(item.Hearings.Select(hearing => Row(hearing.At, hearing.Place, hearing.Result)))
            + "</table>";
    }

    private static IResult Page(string title, string body) =>
        Results.Content($"<!DOCTYPE html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>{Encode(title)}</title></head><body>{body}</body></html>",
            "text/html; charset=utf-8", Encoding.UTF8);

    private static string Encode(string? text) => WebUtility.HtmlEncode(text ?? "");
}

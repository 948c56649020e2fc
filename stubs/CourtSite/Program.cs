// STAND-IN: a small replacement for the court websites (mos-gorsud.ru, *.sudrf.ru, vsrf.ru, …)
// whose case cards court monitoring reads; they cannot be reached here. It serves, on loopback,
// a card page for each case it holds and a search page (search?uid=…, search?participant=…)
// linking to the matching cards. The cases come from a JSON file named on the command line and
// the file is read again on every request, so a card changes when the file does.
//
//   dotnet run --project stubs/CourtSite -- --port 5190 --cases cases.json
//
// cases.json: [{"path": "rs/savelovskij/services/cases/civil/details/1", "number": "2-15/2026",
//   "uid": "77RS0001-01-2026-000123-45", "court": "Савёловский районный суд", "judge": "Иванова И. И.",
//   "status": "Назначено судебное заседание", "category": "Взыскание долга",
//   "participants": [{"role": "Истец", "name": "ООО Ромашка"}],
//   "hearings": [{"at": "20.12.2026 10:00", "place": "Зал 5", "result": ""}]}]
//
// The program is pointed at it by its monitoring settings (monitoring.json in the settings
// folder): {"courtHosts": {"*": "http://127.0.0.1:5190"}}.
using EvvaTro.Stubs.CourtSite;

var app = CourtSiteStandIn.Build(CourtSiteOptions.Parse(args));
app.Run();

// STAND-IN: a small replacement for the Soltedex sync server, which cannot be had here. It serves
// only the endpoints EvvaTro's SyncHttpClient calls (token grants, paged feeds with cursors, person
// batch, record by guid, me/info, saves and commands with Idempotency-Key), keeps records in memory
// with one usn counter, answers 409 with its record for a stale base usn and 401 for a bad or
// expired token. Users come from a JSON file named on the command line; nothing is built in.
//
//   dotnet run --project stubs/SoltedexServer -- --port 5180 --users users.json [--token-ttl 3600]
//
// users.json: [{"login": "...", "password": "...", "full_name": "...", "role": "admin", "is_active": true}]
// Each user gets a person card whose guid is the account guid (me/info).
using EvvaTro.Stubs.SoltedexServer;

var options = StandInOptions.Parse(args);
var app = SoltedexStandIn.Build(options);
app.Run();

// Does the host's part for both plug-ins. Usage: SESSIONS_JSON [SECONDS]
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Amazon.Fuel.Common.Contracts;
using Amazon.Fuel.Plugin.GameSessionStorage;
using Newtonsoft.Json;
using Plugin.Networking;
using Stubs;

var endpoint = Environment.GetEnvironmentVariable("ONLINE_TEST_ENDPOINT");
if (endpoint != null) {
    var colon = endpoint.LastIndexOf(':');
    NetworkManager.OnlineTestEndpoint = endpoint.Substring(0, colon);
    NetworkManager.OnlineTestEndpointPort = int.Parse(endpoint.Substring(colon + 1));
}

var network = NetworkManager.Instance;
Console.WriteLine($"network: {network.NetworkStatus}");
network.PropertyChanged += (sender, e) => Console.WriteLine($"changed: {e.PropertyName} ({network.NetworkStatus})");
// SECONDS defaults to 0, which skips polling. Each second calls PeriodicTasks, which the tests
// show retries a Reconnecting probe only once five seconds have passed.
var seconds = args.Length > 1 ? int.Parse(args[1]) : 0;
for (var i = 0; i < seconds; i++) {
    Thread.Sleep(1000);
    network.PeriodicTasks();
}

var sessions = JsonConvert.DeserializeObject<Dictionary<string, GameSession>>(File.ReadAllText(args[0]));
var storage = new GameSessionStorage(new InMemoryKeyValStorage());
var context = new ApplicationContext();
var profiles = new SecurityProfileIdProvider(context);
foreach (var (id, session) in sessions) {
    storage.SetGameSession(id, session);
    // The context gets the session read back from storage, not the parsed one, so the profile
    // reflects what survives the storage round trip.
    context.GameSession = storage.GetGameSession(id);
    Console.WriteLine($"{id}: {JsonConvert.SerializeObject(context.GameSession, Formatting.Indented)}");
    try {
        var profile = profiles.GetSecurityProfile();
        Console.WriteLine($"{id} profile: {profile.SecurityProfileId} [{string.Join(", ", profile.Scopes)}]");
    } catch (MissingGameSessionException e) {
        Console.WriteLine($"{id} profile: {e.Message}");
    }
}

foreach (var id in sessions.Keys) {
    storage.EndSession(id);
}
// EndSession leaves frozen sessions in place, so only those still show as found until
// EraseAllSessions removes everything.
PrintFound("after EndSession");
storage.EraseAllSessions();
PrintFound("after EraseAllSessions");

void PrintFound(string when) {
    foreach (var id in sessions.Keys) {
        Console.WriteLine($"{id} {when}: {(storage.GetGameSession(id) != null ? "found" : "not found")}");
    }
}

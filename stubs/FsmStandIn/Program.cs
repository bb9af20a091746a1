// Stand-in for the FSM results system: the scoring web service connects to the FSM over SignalR
// (OVRInput/OvrInput.cs). This small program plays it: a SignalR hub at /signalr/scoringinterfacehub
// (Newtonsoft JSON protocol) that implements IScoringServerToFsm from the contracts in 003, serves the
// event, start list, judges, elements, element groups, custom element types, custom layout and feature
// permissions from fsm.json, answers score updates from what the service sent, and pushes the
// IScoringServer messages: the current segment on connect, and any message a person posts to
// /push/{message}. GET /state shows what it holds.
// Start: dotnet run --project stubs/FsmStandIn [--port 6099] [--urls http://127.0.0.1:6099] [--data other.json]
using System;
using System.IO;
using System.Linq;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using FsmStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? $"http://127.0.0.1:{builder.Configuration["port"] ?? "6099"}");

var dataFile = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "fsm.json");
var store = new FsmStore(JsonConvert.DeserializeObject<FsmData>(File.ReadAllText(dataFile)));
builder.Services.AddSingleton(store);
builder.Services.AddSignalR().AddNewtonsoftJsonProtocol();
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

var app = builder.Build();
foreach (var name in store.Data.Features.Keys.Where(name => !Enum.TryParse<PermissionForScoringFeatureDto>(name, out _)))
    app.Logger.LogWarning("fsm.json: feature {Name} is no PermissionForScoringFeatureDto member and is not sent", name);
app.MapHub<FsmHub>("/signalr/scoringinterfacehub");

string AsJson(object value) => JsonConvert.SerializeObject(value, Formatting.Indented);

app.MapGet("/state", () =>
{
    lock (store) return Results.Text(AsJson(store), "application/json");
});

// POST /push/{message}: sends an IScoringServer message to every connected service. The arguments
// come from a JSON body (an array in parameter order, an object by parameter name, or for a
// one-parameter message the value itself) or from the query by parameter name. A missing argument
// takes its default (EnableFeatures: the file's features).
app.MapPost("/push/{message}", async (string message, HttpRequest request, IHubContext<FsmHub> hub) =>
{
    var method = typeof(IScoringServer).GetMethods().FirstOrDefault(m => string.Equals(m.Name, message, StringComparison.OrdinalIgnoreCase));
    if (method == null)
        return Results.NotFound("Unknown message. Known: " + string.Join(", ", typeof(IScoringServer).GetMethods().Select(m => m.Name)));

    var parameters = method.GetParameters();
    var args = new object[parameters.Length];
    try
    {
        var body = await new StreamReader(request.Body).ReadToEndAsync();
        var given = string.IsNullOrWhiteSpace(body) ? null : JToken.Parse(body);
        var byName = given is JObject obj && parameters.Any(p => obj.GetValue(p.Name, StringComparison.OrdinalIgnoreCase) != null);
        for (var i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];
            var token = given is JArray array ? (i < array.Count ? array[i] : null)
                : byName ? ((JObject)given).GetValue(parameter.Name, StringComparison.OrdinalIgnoreCase)
                : parameters.Length == 1 ? given : null;
            if (token == null && request.Query.TryGetValue(parameter.Name, out var text))
            {
                try { token = JToken.Parse(text); }
                catch (JsonReaderException) { token = new JValue(text.ToString()); }
            }

            args[i] = token != null ? token.ToObject(parameter.ParameterType)
                : parameter.HasDefaultValue ? parameter.DefaultValue
                : method.Name == nameof(IScoringServer.EnableFeatures) ? store.Features()
                : parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
        }
    }
    catch (Exception exception) when (exception is JsonException or ArgumentException or FormatException or InvalidCastException)
    {
        return Results.BadRequest(exception.Message);
    }

    lock (store) store.Pushed(method.Name, args);
    await hub.Clients.All.SendCoreAsync(method.Name, args);
    app.Logger.LogInformation("Pushed {Message}({Args})", method.Name, JsonConvert.SerializeObject(args));
    return Results.Text(AsJson(new { message = method.Name, args, connections = store.Connections.Count }), "application/json");
});

app.Run();

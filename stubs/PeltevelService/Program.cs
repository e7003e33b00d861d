// Stand-in for the Peltevel web service, which cannot be had here. It serves, on loopback and with
// its state in memory, the routes that VoiceInputApiClient and DesktopAccountConnector call
// (ServiceRoutes.cs, LiveRoutes.cs). Speech is recognised by Debian's pocketsphinx; translation is
// out of its reach, so Translate returns the English recognition too. The Local license route
// always refuses. Start: dotnet run --project stubs/PeltevelService -- --urls http://127.0.0.1:5080
using PeltevelService;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// Loopback only: an address another machine could reach is refused before anything listens.
var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
if (urls.Split(';').Any(url => !Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsLoopback))
{
    throw new InvalidOperationException("The stand-in listens on loopback only, e.g. --urls http://127.0.0.1:5080");
}
builder.WebHost.UseUrls(urls);
builder.Services.AddSingleton<ServiceState>();

var app = builder.Build();
app.UseWebSockets();
app.MapServiceRoutes();
app.MapLiveRoutes();
app.MapChatCompletions();

var state = app.Services.GetRequiredService<ServiceState>();
app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"Peltevel stand-in ready on {string.Join(", ", app.Urls)}. Access token: {state.ReadyToken}"));
app.Run();

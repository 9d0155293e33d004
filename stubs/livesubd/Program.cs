// Stand-in for the local mock service `mock-backend/livesubd.exe` that ElroNix starts in developer
// modes. The real service is not available; this small replacement serves, on loopback only, the
// e-mail-code account API (AccountApi.cs) and the caption stream (CaptionStream.cs) that
// ElroNix.Core's AccountClient and TranslationSession speak. It cannot recognise speech: its
// captions are computed from the audio it receives.
//
//   livesubd [--port N] [--state FILE]
// With --state, accounts and refresh tokens are kept in FILE across restarts.
// Prints "LISTENING http://127.0.0.1:PORT/" on its first output line once it answers.
using LiveSubd;

var port = 0;
string? state = null;
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--state") state = args[++i];
}

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var book = new AccountBook(7_200_000, state);
book.Load();
builder.Services.AddSingleton(book);
var app = builder.Build();
app.UseWebSockets();
AccountApi.Map(app);
CaptionStream.Map(app);
await app.StartAsync();
var address = app.Urls.First();
Console.WriteLine($"LISTENING {address.TrimEnd('/')}/");
await app.WaitForShutdownAsync();

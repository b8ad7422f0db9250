/*
 * Configures a minimal web host around the web hook receiver. It reads the WebhookLog
 * configuration section and builds one log, one receiver and one set of actions, which every
 * endpoint shares. Each LifeCheck event path is mapped to its action. The test, status and log
 * pages are added, and a fallback logs anything else.
 */
using CALDARIO.LifeCheck.WebHook;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var settings = app.Configuration.GetSection("WebhookLog");
// Falls back to a Logs folder under the content root when no folder is configured.
var log = new WebHookLog(settings["Folder"] ?? "Logs", app.Environment.ContentRootPath);

// Defaults to answering 200 with no delay.
var receiver = new WebHookReceiver(
    log,
    settings.GetValue("ResponseStatusCode", StatusCodes.Status200OK),
    settings.GetValue("ResponseDelaySeconds", 0));

var actions = new WebHookActions(log);

app.MapPost("/component/added", context => receiver.Receive(context, actions.ComponentAdded));
app.MapPost("/component/run", context => receiver.Receive(context, actions.ComponentRun));
app.MapPost("/component/deleted", context => receiver.Receive(context, actions.ComponentDeleted));
app.MapPost("/component/status-changed", context => receiver.Receive(context, actions.ComponentStatusChanged));
app.MapPost("/component/check-reset", context => receiver.Receive(context, actions.CheckReset));
app.MapPost("/component/moved", context => receiver.Receive(context, actions.ComponentMoved));
app.MapPost("/component/limit-changed", context => receiver.Receive(context, actions.ComponentLimitChanged));
app.MapPost("/part/uiil-changed", context => receiver.Receive(context, actions.PartUiilChanged));
app.MapPost("/component/upissued", context => receiver.Receive(context, actions.ComponentUpissued));

// GET is allowed so a browser can trigger a test call.
app.MapMethods("/test", ["GET", "POST"], context => receiver.Receive(context, actions.Test));
app.MapGet("/", () => Results.Text(receiver.StatusText()));
// lines comes from the query string; leaving it out passes null, which returns the whole file.
app.MapGet("/log", (int? lines) => Results.Text(log.ReadToday(lines)));

// Catches requests that no other endpoint matches, apart from paths that look like file names, and
// logs them with the Unknown action.
app.MapFallback(context => receiver.Receive(context, actions.Unknown));

app.Run();

/*
 * These tests run the web hook program in memory through WebApplicationFactory, send it requests
 * shaped like LifeCheck's, and check both the HTTP answer and the lines written to that day's log
 * file. Each test gets its own temporary folder, which serves as the log folder and the content
 * root. Start must run before any request; Dispose stops the host and deletes the folder. The last
 * test skips HTTP and calls WebHookReceiver directly with a DefaultHttpContext, so that it can
 * pass an action that throws.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using CALDARIO.LifeCheck.WebHook;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LifeCheckWebHook.Tests;

/// <summary>Drives the real Program over HTTP, playing the part of LifeCheck, with the log in a fresh folder for each test.</summary>
public class WebHookTests : IDisposable
   {
      /// <summary>
      /// A component object without the outer braces, so each case can wrap it as "{" + Component +
      /// "}" or add its own fields after it. Its id, partNumber and lifeCode show up in every
      /// summary as "PN-100 / LC-9 (Id 7)".
      /// </summary>
      private const string Component = "\"component\":{\"id\":7,\"partNumber\":\"PN-100\",\"lifeCode\":\"LC-9\"}";
      /// <summary>
      /// This is created in the constructor, and xUnit builds a new instance for each test, so no
      /// two tests share a log folder.
      /// </summary>
      private readonly string _folder = Directory.CreateTempSubdirectory("webhooks-").FullName;
      /// <summary>
      /// Null until Start runs, so Dispose still works for a test that never started the host.
      /// </summary>
      private WebApplicationFactory<Program>? _factory;

      /// <summary>
      /// The path the program is expected to write today: one file per local date, named in
      /// yyyy-MM-dd form, directly inside the folder.
      /// </summary>
      private string LogFile => Path.Combine(_folder, $"WebHooks-{DateTime.Now:yyyy-MM-dd}.log");

      /// <summary>
      /// Settings come as name, value pairs with the "WebhookLog:" prefix added. For example,
      /// Start("Folder", "Logs") replaces the default Folder entry with "Logs". An odd number of
      /// arguments would index past the end of the array.
      /// </summary>
      private HttpClient Start (params string[] settings)
      {
         var config = new Dictionary<string, string?> { ["WebhookLog:Folder"] = _folder };

         for(var i = 0; i < settings.Length; i += 2)
         {
            config["WebhookLog:" + settings[i]] = settings[i + 1];
         }

         // The content root is the temp folder, so a relative Folder setting such as "Logs" lands
         // inside it. The in-memory settings are added after the program's own sources, so they
         // take precedence.
         _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseContentRoot(_folder)
            .ConfigureAppConfiguration(c => c.AddInMemoryCollection(config)));
         return _factory.CreateClient();
      }

      /// <summary>
      /// The Action and Attempt values sent here appear word for word in the log's header block,
      /// which the first theory checks.
      /// </summary>
      private static Task<HttpResponseMessage> Post (HttpClient client, string path, string json, string eventId = "ev-1")
      {
         var message = new HttpRequestMessage(HttpMethod.Post, path);
         message.Headers.Add("X-LifeCheck-Event-Id", eventId);
         message.Headers.Add("X-LifeCheck-Attempt", "2");
         message.Headers.Add("X-LifeCheck-Action", "SomeAction");
         message.Content = new StringContent(json, Encoding.UTF8, "application/json");
         return client.SendAsync(message);
      }

      public void Dispose ()
      {
         // The host is disposed before its folder is deleted, so it has stopped by the time the
         // log file is removed.
         _factory?.Dispose();
         Directory.Delete(_folder, true);
      }

      [Theory]
      [InlineData("/component/added", "{" + Component + "}", "Component added : PN-100 / LC-9 (Id 7)")]
      [InlineData("/component/run", "{" + Component + ""","distance":12.5,"factoredDistance":15,"session":{"chassisName":"C1","eventName":"Spa","sessionName":"Race","circuit":"SPA","date":"2026-12-01T00:00:00"}}""",
         "Component run : PN-100 / LC-9 (Id 7) distance 12.5 (factored 15) in session C1 Spa Race SPA 01/12/2026")]
      [InlineData("/component/run", "{" + Component + ""","distance":3,"factoredDistance":4}""", "Component run : PN-100 / LC-9 (Id 7) distance 3 (factored 4)")]
      [InlineData("/component/deleted", "{" + Component + "}", "Component deleted : PN-100 / LC-9 (Id 7)")]
      [InlineData("/component/status-changed", "{" + Component + ""","fromStatus":{"name":"Serviceable"},"toStatus":{"name":"Scrapped"}}""",
         "Component status changed : PN-100 / LC-9 (Id 7) from 'Serviceable' to 'Scrapped'")]
      [InlineData("/component/check-reset", "{" + Component + ""","check":{"name":"Crack test"},"resetDate":"2026-12-01T00:00:00"}""",
         "Check reset : 'Crack test' on PN-100 / LC-9 (Id 7) reset date 01/12/2026")]
      [InlineData("/component/moved", "{" + Component + ""","fromLocation":{"name":"Truck"},"toLocation":{"name":"Factory"}}""",
         "Component moved : PN-100 / LC-9 (Id 7) from 'Truck' to 'Factory'")]
      [InlineData("/component/limit-changed", "{" + Component + ""","limit":{"name":"Distance","from":100,"to":250}}""",
         "Component limit changed : PN-100 / LC-9 (Id 7) 'Distance' from 100 to 250")]
      [InlineData("/part/uiil-changed", """{"part":{"id":4,"partNumber":"P-4"},"uiil":true}""", "Part UIIL state changed : P-4 (Id 4) added to the UIIL")]
      [InlineData("/part/uiil-changed", """{"part":{"id":4,"partNumber":"P-4"},"uiil":false}""", "Part UIIL state changed : P-4 (Id 4) removed from the UIIL")]
      [InlineData("/component/upissued", "{" + Component + ""","upissue":{"fromPartNumber":"PN-100","toPartNumber":"PN-100A"}}""",
         "Component up-issued : PN-100 / LC-9 (Id 7) from 'PN-100' to 'PN-100A'")]
      public async Task EachEventIsLoggedSummarisedAndAnswered (string path, string json, string summary)
      {
         var response = await Post(Start(), path, json);

         Assert.Equal(HttpStatusCode.OK, response.StatusCode);
         // A successful answer echoes the event id and gives a null error.
         Assert.Equal("""{"received":true,"eventId":"ev-1","error":null}""", await response.Content.ReadAsStringAsync());

         // Expected log layout: a 100-character '=' rule, a numbered header line with a
         // millisecond timestamp, then From, the LifeCheck headers and the payload as indented
         // JSON. The last two lines are the summary and the response code.
         var lines = File.ReadAllLines(LogFile);
         Assert.Equal(new string('=', 100), lines[0]);
         // The path goes into the pattern unescaped. This works because these paths contain only
         // letters, '/' and '-'.
         Assert.Matches($@"^#1  \d{{4}}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{{3}}  POST {path}$", lines[1]);
         Assert.StartsWith("From         : ", lines[2]);
         Assert.Equal(["Action       : SomeAction", "Attempt      : 2", "Event-Id     : ev-1", "Content-Type : application/json; charset=utf-8", "Payload      :", "{"], lines[3..9]);
         Assert.StartsWith("  \"", lines[9]);
         Assert.Matches(@"^#1  \d\d:\d\d:\d\d\.\d{3}  " + Regex.Escape(summary) + "$", lines[^2]);
         Assert.EndsWith("  Responded 200", lines[^1]);
      }

      [Theory]
      [InlineData("GET", null, "Test call received")]
      [InlineData("POST", null, "Test call received")]
      [InlineData("POST", """{"ping":1}""", "Test call received with a 10 character body")]
      public async Task TestCallIsNoted (string method, string? body, string note)
      {
         // A null body sends no content at all. {"ping":1} is 10 characters long, which gives the
         // count in the expected note.
         var message = new HttpRequestMessage(new HttpMethod(method), "/test") { Content = body is null? null : new StringContent(body) };
         var response = await Start().SendAsync(message);

         Assert.Equal(HttpStatusCode.OK, response.StatusCode);
         // Without relying on the status code, the note must be the second-to-last log line, just
         // before the response line.
         Assert.EndsWith("  " + note, File.ReadAllLines(LogFile)[^2]);
      }

      [Fact]
      public async Task AnyOtherPathIsLoggedAndIgnored ()
      {
         // The query string stays part of the path quoted in the log. An unknown path is still
         // answered as received.
         var response = await Post(Start(), "/somewhere/else?x=1", "{}", "ev-9");

         Assert.Equal("""{"received":true,"eventId":"ev-9","error":null}""", await response.Content.ReadAsStringAsync());
         Assert.EndsWith("  Not a recognised web hook path (/somewhere/else?x=1) - ignored", File.ReadAllLines(LogFile)[^2]);
      }

      [Fact]
      public async Task PayloadThatIsNotJsonIsLoggedAsReceived ()
      {
         // A payload that is not JSON is still answered with 200. The raw text is logged, followed
         // by a line saying it could not be read.
         var response = await Post(Start(), "/component/added", "not json");

         Assert.Equal(HttpStatusCode.OK, response.StatusCode);
         var log = File.ReadAllText(LogFile);
         Assert.Contains("Payload      :" + Environment.NewLine + "not json" + Environment.NewLine + "** The payload could not be read: ", log);
         // Nothing could be read, so the summary stops after the colon.
         Assert.Contains("  Component added : " + Environment.NewLine, log);
      }

      [Fact]
      public async Task LogShowsTodaysFileOrItsLastLines ()
      {
         var client = Start();
         // Before any hook arrives, the file does not exist yet, and /log names the file it would
         // have read.
         Assert.Equal($"No web hooks have been received today ({LogFile}).", await client.GetStringAsync("/log"));

         await Post(client, "/component/deleted", "{" + Component + "}");
         var lines = File.ReadAllLines(LogFile);

         Assert.Equal(string.Join(Environment.NewLine, lines), await client.GetStringAsync("/log"));
         // lines=0 is treated the same as no limit and returns the whole file. lines=2 returns
         // only the last two lines.
         Assert.Equal(string.Join(Environment.NewLine, lines), await client.GetStringAsync("/log?lines=0"));
         Assert.Equal(string.Join(Environment.NewLine, lines[^2..]), await client.GetStringAsync("/log?lines=2"));
      }

      [Fact]
      public async Task StatusPageSaysWhereItLogsAndHowManyArrived ()
      {
         var client = Start();
         var before = await client.GetStringAsync("/");

         Assert.StartsWith("LifeCheckWebHook is running.", before);
         Assert.Contains($"Logging web hooks to : {LogFile}", before);
         // With default settings, no delay is shown: the line ends right after the code.
         Assert.Contains("Responding with      : 200" + Environment.NewLine, before);
         Assert.Contains("Web hooks received   : 0 since ", before);

         // A /test call counts as a received hook. Requests for the status page itself do not, so
         // the count goes from 0 to 1.
         await client.GetAsync("/test");
         Assert.Contains("Web hooks received   : 1 since ", await client.GetStringAsync("/"));
      }

      [Fact]
      public async Task SettingsDecideTheFolderStatusCodeAndDelay ()
      {
         // With the folder setting relative, the log moves to a Logs subfolder. Every hook is
         // answered with 503 after waiting one second.
         var client = Start("Folder", "Logs", "ResponseStatusCode", "503", "ResponseDelaySeconds", "1");
         var file = Path.Combine(_folder, "Logs", Path.GetFileName(LogFile));

         var timer = Stopwatch.StartNew();
         var response = await Post(client, "/component/added", "{" + Component + "}");

         // At least one second must pass, which shows that the delay comes before the answer.
         Assert.True(timer.Elapsed >= TimeSpan.FromSeconds(1), $"answered after {timer.Elapsed}");
         Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
         Assert.EndsWith("  Responded 503", File.ReadAllLines(file)[^1]);
         Assert.Contains("Responding with      : 503 after 1 second(s)", await client.GetStringAsync("/"));
      }

      [Fact]
      public async Task ActionThatFailsIsAnswered500WithItsError ()
      {
         var log = new WebHookLog(_folder, _folder);
         // The context gets a service provider with only logging registered. The receiver never
         // runs through the web host here.
         var context = new DefaultHttpContext { RequestServices = new ServiceCollection().AddLogging().BuildServiceProvider() };
         context.Request.Headers["X-LifeCheck-Event-Id"] = "ev-5";
         // A MemoryStream replaces the default response body so the written answer can be read
         // back.
         context.Response.Body = new MemoryStream();

         // The receiver is set to answer 200 with no delay, but the thrown exception must turn the
         // answer into 500 with its message in the error field.
         await new WebHookReceiver(log, 200, 0).Receive(context, _ => throw new InvalidOperationException("boom"));

         Assert.Equal(500, context.Response.StatusCode);
         Assert.Equal("""{"received":true,"eventId":"ev-5","error":"boom"}""", Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray()));
         Assert.Contains("  FAILED : System.InvalidOperationException: boom", File.ReadAllText(LogFile));
      }
   }

/*
 * Keeps a plain-text log of web hooks, one file per local calendar day, and echoes a short line
 * for each entry to the console. WriteAsync appends a full block for each request, Note appends
 * one-line messages tagged with the request number, and ReadToday returns the day's text to the
 * /log endpoint. All file access in this instance goes through one lock, so each block or note
 * goes in whole and reads never see half a write. The file name is worked out again on every
 * write, so entries made after midnight go into the next day's file.
 */
using System.Text;
using System.Text.Json;

namespace CALDARIO.LifeCheck.WebHook;

/// <summary>Writes every web hook that arrives, and anything else LifeCheckWebHook wants to say, to the log file.</summary>
public class WebHookLog
   {
      /// <summary>
      /// Used only to re-indent a payload that parses as JSON, so it reads well in the log.
      /// </summary>
      private static readonly JsonSerializerOptions IndentedJson = new () { WriteIndented = true };
      private readonly string _folder;
      private readonly object _lock = new ();

      public WebHookLog (string folder, string contentRoot)
      {
         // A relative folder such as the default "Logs" is placed under the content root; an
         // absolute path is used as given.
         _folder = Path.IsPathRooted(folder)? folder : Path.Combine(contentRoot, folder);
         Directory.CreateDirectory(_folder);
      }

      /// <summary>The log file for today - one file per day, so WebHooks-2026-07-20.log, WebHooks-2026-07-21.log and so on.</summary>
      public string CurrentLogFile => Path.Combine(_folder, $"WebHooks-{DateTime.Now:yyyy-MM-dd}.log");

      public Task WriteAsync (WebHookRequest request)
      {
         var b = new StringBuilder();
         b.AppendLine(new string('=', 100));
         b.AppendLine($"#{request.Number}  {request.Received:yyyy-MM-dd HH:mm:ss.fff}  {request.Method} {request.Path}");
         b.AppendLine($"From         : {request.RemoteAddress}");

         foreach(var header in request.LifeCheckHeaders)
         {
            // Strips the prefix and pads the name to 13 characters so the colons line up with
            // "Content-Type :"; for example, X-LifeCheck-Attempt becomes "Attempt      : 2".
            b.AppendLine($"{header.Key.Substring("X-LifeCheck-".Length) + ' ',-13}: {header.Value}");
         }

         b.AppendLine($"Content-Type : {request.ContentType}");
         b.AppendLine("Payload      :");
         b.AppendLine(FormatPayload(request.RawBody));

         if(request.PayloadError is not null)
         {
            b.AppendLine($"** The payload could not be read: {request.PayloadError}");
         }

         Append(b.ToString());
         // The console line uses the header values, which are empty text when LifeCheck did not
         // send them.
         Console.WriteLine($"#{request.Number} {request.Method} {request.Path}  event {request.EventId}  attempt {request.Attempt}");
         return Task.CompletedTask;
      }

      public void Note (WebHookRequest request, string message)
      {
         // Stamped with the time of the note, not the time the request arrived, so a response
         // delay shows up as a gap.
         Append($"#{request.Number}  {DateTime.Now:HH:mm:ss.fff}  {message}{Environment.NewLine}");
         Console.WriteLine($"#{request.Number} {message}");
      }

      /// <summary>Whatever has been written to today's log file, or a note saying there is none yet.</summary>
      public string ReadToday (int? lines)
      {
         var file = CurrentLogFile;

         lock (_lock)
         {
            if(!File.Exists(file))
            {
               return $"No web hooks have been received today ({file}).";
            }

            // Read under the same lock as Append, so a block being written is never returned
            // half-finished.
            var all = File.ReadAllLines(file);
            var shown = lines is > 0 && all.Length > lines.Value? all.TakeLast(lines.Value) : all;
            return string.Join(Environment.NewLine, shown);
         }
      }

      private void Append (string text)
      {
         lock (_lock)
         {
            File.AppendAllText(CurrentLogFile, text, Encoding.UTF8);
         }
      }

      private static string FormatPayload (string? body)
      {
         if(string.IsNullOrWhiteSpace(body))
         {
            return "(empty)";
         }

         try
         {
            // Parsing and serialising again only changes the layout; the JsonDocument is disposed
            // because it holds pooled memory.
            using var json = JsonDocument.Parse(body);
            return JsonSerializer.Serialize(json.RootElement, IndentedJson);
         }
         catch(JsonException)
         {
            return body; //Not something LifeCheck would send, but log it as it was received.
         }
      }
   }

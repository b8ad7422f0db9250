/*
 * Handles every incoming request in a fixed order: it numbers the request, reads it, logs it in
 * full, runs the chosen action, optionally waits, notes the status and writes the JSON reply.
 * Logging comes before the action, so a request is on record even when its action throws. A single
 * instance serves all endpoints, so the received counter is shared by concurrent requests and is
 * updated atomically.
 */
namespace CALDARIO.LifeCheck.WebHook;

/// <summary>
/// Receives the web hooks sent by LifeCheck, logs them, and answers with the configured status code (500 if handling
/// one failed) and a <c>{ "received": true, "eventId": "...", "error": ... }</c> body carrying the event's id.
/// </summary>
public class WebHookReceiver
   {
      /// <summary>
      /// Set when the single receiver is built at startup, and shown by StatusText.
      /// </summary>
      public DateTime Started { get; } = DateTime.Now;

      private readonly WebHookLog _log;
      private readonly int _responseStatusCode;
      private readonly int _responseDelaySeconds;
      private int _received;

      public WebHookReceiver (WebHookLog log, int responseStatusCode, int responseDelaySeconds)
      {
         _log = log;
         _responseStatusCode = responseStatusCode;
         _responseDelaySeconds = responseDelaySeconds;
      }

      public int Received => _received;

      public async Task Receive (HttpContext context, Func<WebHookRequest, Task> action)
      {
         // Interlocked gives each concurrent request its own number, starting from 1.
         var request = await WebHookRequest.ReadAsync(context, Interlocked.Increment(ref _received));
         await _log.WriteAsync(request);

         var statusCode = _responseStatusCode;
         string? error = null;

         try
         {
            await action(request);
         }
         catch(Exception ex) //Anything that goes wrong is just reported back; the web hook has still been logged.
         {
            // A failed action overrides the configured status code, whatever that was set to.
            statusCode = StatusCodes.Status500InternalServerError;
            error = ex.Message;
            _log.Note(request, $"FAILED : {ex}");
         }

         // If the caller disconnects during the delay, RequestAborted cancels it and the exception
         // leaves Receive, so neither the "Responded" note nor a reply is written.
         if(_responseDelaySeconds > 0)
         {
            //For exercising LifeCheck's delivery timeout - pretend to take a while before responding.
            await Task.Delay(TimeSpan.FromSeconds(_responseDelaySeconds), context.RequestAborted);
         }

         _log.Note(request, $"Responded {statusCode}");
         // On success, error is serialised as null; eventId echoes the header, or empty text if it
         // was absent.
         await Results.Json(new { received = true, eventId = request.EventId, error }, statusCode: statusCode).ExecuteAsync(context);
      }

      public string StatusText ()
      {
         return "LifeCheckWebHook is running." + Environment.NewLine
            + "Logging web hooks to : " + _log.CurrentLogFile + Environment.NewLine
            + $"Responding with      : {_responseStatusCode}" + (_responseDelaySeconds > 0? $" after {_responseDelaySeconds} second(s)" : "") + Environment.NewLine
            + $"Web hooks received   : {_received} since {Started:dd/MM/yyyy HH:mm:ss}" + Environment.NewLine + Environment.NewLine
            + "GET /log to view today's log (/log?lines=100 for the last 100 lines)." + Environment.NewLine
            + "GET /test (or POST /test from Postman) to send a test call.";
      }
   }

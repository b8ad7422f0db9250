/*
 * Captures one incoming HTTP request as an immutable record. ReadAsync reads the whole body as
 * UTF-8 text, then tries to deserialise it into WebHookPayload, keeping the parser's message if
 * that fails. Connection details and LifeCheck headers are copied alongside, so the log and the
 * actions never have to touch the HttpContext again.
 */
using System.Text;
using System.Text.Json;

namespace CALDARIO.LifeCheck.WebHook;

/// <summary>A single web hook request from LifeCheck, as LifeCheckWebHook received it.</summary>
public class WebHookRequest
   {
      /// <summary>
      /// The Web defaults make property names case-insensitive and expect camelCase, and they
      /// accept numbers written as JSON strings.
      /// </summary>
      private static readonly JsonSerializerOptions PayloadJson = new (JsonSerializerDefaults.Web);

      /// <summary>A sequence number, so the requests can be told apart in the log.</summary>
      public int Number { get; init; }

      public DateTime Received { get; init; }

      public string Method { get; init; }

      public string Path { get; init; }

      public string? RemoteAddress { get; init; }

      public string? ContentType { get; init; }

      /// <summary>X-LifeCheck-Event-Id - echoed back in the reply.</summary>
      public string? EventId { get; init; }

      public string? WebHookId { get; init; }

      public string? Action { get; init; }

      /// <summary>X-LifeCheck-Attempt.</summary>
      public string? Attempt { get; init; }

      /// <summary>Every X-LifeCheck-* header, sorted by name, for the log.</summary>
      public IReadOnlyDictionary<string, string> LifeCheckHeaders { get; init; }

      public string? RawBody { get; init; }

      public WebHookPayload Payload { get; init; }

      /// <summary>Set if the body could not be read as the expected JSON - it is still logged as it was received.</summary>
      public string? PayloadError { get; init; }

      public static async Task<WebHookRequest> ReadAsync (HttpContext context, int number)
      {
         var request = context.Request;

         using var reader = new StreamReader(request.Body, Encoding.UTF8);
         // The body is read once and in full here; later code relies on RawBody, not the stream.
         var rawBody = await reader.ReadToEndAsync();

         WebHookPayload? payload = null;
         string? payloadError = null;

         // A blank body skips deserialisation, leaving PayloadError null and an empty payload.
         if(!string.IsNullOrWhiteSpace(rawBody))
         {
            try
            {
               // The literal body "null" deserialises to null without an error, and it also ends
               // up as an empty payload.
               payload = JsonSerializer.Deserialize<WebHookPayload>(rawBody, PayloadJson);
            }
            catch(JsonException ex)
            {
               payloadError = ex.Message;
            }
         }

         // A missing header converts to empty text, not null. A repeated header has its values
         // joined with commas. Header names are already unique, so ToDictionary cannot meet a
         // duplicate key.
         return new ()
         {
            Number = number,
            Received = DateTime.Now,
            Method = request.Method,
            Path = request.Path + request.QueryString,
            RemoteAddress = context.Connection.RemoteIpAddress?.ToString(),
            ContentType = request.ContentType,
            EventId = request.Headers["X-LifeCheck-Event-Id"].ToString(),
            WebHookId = request.Headers["X-LifeCheck-WebHook-Id"].ToString(),
            Action = request.Headers["X-LifeCheck-Action"].ToString(),
            Attempt = request.Headers["X-LifeCheck-Attempt"].ToString(),
            LifeCheckHeaders = request.Headers
               .Where(h => h.Key.StartsWith("X-LifeCheck-", StringComparison.OrdinalIgnoreCase))
               .OrderBy(h => h.Key)
               .ToDictionary(h => h.Key, h => h.Value.ToString()),
            RawBody = rawBody,
            Payload = payload ?? new WebHookPayload(),
            PayloadError = payloadError
         };
      }
   }

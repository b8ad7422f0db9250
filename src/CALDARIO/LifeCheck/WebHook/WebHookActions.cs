/*
 * Turns each routed web hook into a single note in the log, built from fields of the
 * already-parsed payload, and does nothing else. Every method finishes synchronously and returns a
 * completed task. WebHookReceiver calls one of these only after the full request has been written
 * to the log, so each note follows that request's own entry under the same number. Payload is
 * never null, because ReadAsync creates an empty WebHookPayload when the body is blank or is not
 * valid JSON. Any of its fields can still be null, and a null field interpolates as empty text.
 */
namespace CALDARIO.LifeCheck.WebHook;

/// <summary>
/// What LifeCheckWebHook does about each web hook.  At the moment it does nothing at all with them - it simply
/// logs each one - but this is the class to extend if it ever needs to act on one (file it somewhere, raise an
/// alert, push it to another system and so on).
/// </summary>
public class WebHookActions
   {
      /// <summary>
      /// The same WebHookLog instance that WebHookReceiver writes to, so the notes land in the same
      /// daily file.
      /// </summary>
      private readonly WebHookLog _log;

      public WebHookActions (WebHookLog log)
      {
         _log = log;
      }

      public Task ComponentAdded (WebHookRequest request)
      {
         var p = request.Payload;
         _log.Note(request, $"Component added : {p.Component}");
         return Task.CompletedTask;
      }

      public Task ComponentRun (WebHookRequest request)
      {
         var p = request.Payload;
         // The session is added only when the payload carries one; a null Distance or
         // FactoredDistance prints as nothing, for example "distance  (factored )".
         _log.Note(request, $"Component run : {p.Component} distance {p.Distance} (factored {p.FactoredDistance})"
            + (p.Session is null? "" : $" in session {p.Session}"));
         return Task.CompletedTask;
      }

      public Task ComponentDeleted (WebHookRequest request)
      {
         var p = request.Payload;
         _log.Note(request, $"Component deleted : {p.Component}");
         return Task.CompletedTask;
      }

      public Task ComponentStatusChanged (WebHookRequest request)
      {
         var p = request.Payload;
         _log.Note(request, $"Component status changed : {p.Component} from '{p.FromStatus}' to '{p.ToStatus}'");
         return Task.CompletedTask;
      }

      public Task CheckReset (WebHookRequest request)
      {
         var p = request.Payload;
         // A null ResetDate formats as empty text, leaving "reset date " with nothing after it.
         _log.Note(request, $"Check reset : '{p.Check}' on {p.Component} reset date {p.ResetDate:dd/MM/yyyy}");
         return Task.CompletedTask;
      }

      public Task ComponentMoved (WebHookRequest request)
      {
         var p = request.Payload;
         _log.Note(request, $"Component moved : {p.Component} from '{p.FromLocation}' to '{p.ToLocation}'");
         return Task.CompletedTask;
      }

      public Task ComponentLimitChanged (WebHookRequest request)
      {
         var p = request.Payload;
         _log.Note(request, $"Component limit changed : {p.Component} {p.Limit}");
         return Task.CompletedTask;
      }

      public Task PartUiilChanged (WebHookRequest request)
      {
         var p = request.Payload;
         // Only an explicit true counts as added; false and a missing value both read as "removed
         // from the UIIL".
         _log.Note(request, $"Part UIIL state changed : {p.Part} " + (p.Uiil is true? "added to the UIIL" : "removed from the UIIL"));
         return Task.CompletedTask;
      }

      public Task ComponentUpissued (WebHookRequest request)
      {
         var p = request.Payload;
         _log.Note(request, $"Component up-issued : {p.Component} {p.Upissue}");
         return Task.CompletedTask;
      }

      public Task Test (WebHookRequest request)
      {
         // Uses the raw body rather than Payload, so this works with no body at all; Length counts
         // characters, not bytes.
         _log.Note(request, string.IsNullOrWhiteSpace(request.RawBody)? "Test call received" : $"Test call received with a {request.RawBody.Length} character body");
         return Task.CompletedTask;
      }

      public Task Unknown (WebHookRequest request)
      {
         // Path already includes the query string, so /foo?x=1 is reported in full.
         _log.Note(request, $"Not a recognised web hook path ({request.Path}) - ignored");
         return Task.CompletedTask;
      }
   }

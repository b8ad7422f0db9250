/*
 * Classes that the JSON body of a web hook is deserialised into. WebHookRequest uses the Web
 * defaults, so camelCase names in the body match these properties without regard to case. Only the
 * properties that belong to an event are filled; the rest stay null, or zero for plain numbers and
 * dates. The ToString overrides on the nested types decide how WebHookActions shows them when it
 * puts them into log messages.
 */
namespace CALDARIO.LifeCheck.WebHook;

/// <summary>The JSON payload that accompanies each web hook.</summary>
public class WebHookPayload
   {
      /// <summary>The name of the event that caused the web hook.</summary>
      public string? Action { get; set; }

      /// <summary>
      /// A number here, whereas WebHookRequest keeps the X-LifeCheck-WebHook-Id header as text.
      /// </summary>
      public int WebHookId { get; set; }

      public string? WebHookName { get; set; }

      /// <summary>When the event happened, in UTC.</summary>
      public DateTime OccurredAtUtc { get; set; }

      public string? CreatedBy { get; set; }

      public ComponentInfo? Component { get; set; }

      public PartInfo? Part { get; set; }

      /// <summary>
      /// Nullable, so PartUiilChanged treats anything but true as a removal.
      /// </summary>
      public bool? Uiil { get; set; }

      public LimitInfo? Limit { get; set; }

      public UpissueInfo? Upissue { get; set; }

      public NamedItem? Check { get; set; }

      public DateTime? ResetDate { get; set; }

      public NamedItem? FromStatus { get; set; }
      public NamedItem? ToStatus { get; set; }

      public LocationInfo? FromLocation { get; set; }
      public LocationInfo? ToLocation { get; set; }

      /// <summary>
      /// Both distances are printed by ComponentRun exactly as received; nothing here relates one
      /// to the other.
      /// </summary>
      public double? Distance { get; set; }

      public double? FactoredDistance { get; set; }

      public SessionInfo? Session { get; set; }
   }

public class UpissueInfo
   {
      public int FromPartId { get; set; }
      public string? FromPartNumber { get; set; }

      public int ToPartId { get; set; }
      public string? ToPartNumber { get; set; }

      public override string ToString ()
      {
         // Shows only the part numbers; the ids are kept but never printed.
         return $"from '{FromPartNumber}' to '{ToPartNumber}'";
      }
   }

public class PartInfo
   {
      public int Id { get; set; }
      public string? PartNumber { get; set; }
      public string? Description { get; set; }

      public override string ToString ()
      {
         return $"{PartNumber} (Id {Id})";
      }
   }

public class LimitInfo
   {
      /// <summary>
      /// Not used by ToString, which shows only Name and the From-To range; for example, Name "A",
      /// From 0, To 5.5 gives "'A' from 0 to 5.5".
      /// </summary>
      public string? Limit { get; set; }

      public string? Name { get; set; }
      public double From { get; set; }
      public double To { get; set; }

      public override string ToString ()
      {
         return $"'{Name}' from {From} to {To}";
      }
   }

public class ComponentInfo
   {
      public int Id { get; set; }
      public int PartId { get; set; }
      public string? PartNumber { get; set; }
      public string? LifeCode { get; set; }

      public override string ToString ()
      {
         // PartNumber "P1", LifeCode "L2" and Id 7 give "P1 / L2 (Id 7)".
         return $"{PartNumber} / {LifeCode} (Id {Id})";
      }
   }

public class NamedItem
   {
      public int Id { get; set; }
      public string? Name { get; set; }

      public override string? ToString ()
      {
         // Can return null; string interpolation then prints nothing between the quotes.
         return Name;
      }
   }

public class LocationInfo
   {
      public int Id { get; set; }
      public string? Name { get; set; }
      public int DepartmentId { get; set; }

      public override string? ToString ()
      {
         return Name;
      }
   }

public class SessionInfo
   {
      public int Id { get; set; }
      public int ChassisId { get; set; }
      public string? ChassisName { get; set; }

      public DateTime Date { get; set; }
      public string? EventName { get; set; }
      public string? SessionName { get; set; }
      public int Subsession { get; set; }
      public string? Circuit { get; set; }

      public int Starts { get; set; }
      public int Duration1 { get; set; }
      public int Duration2 { get; set; }

      public override string ToString ()
      {
         // Trim removes only leading and trailing spaces left by null parts; a null part in the
         // middle still leaves a double space.
         return $"{ChassisName} {EventName} {SessionName} {Circuit} {Date:dd/MM/yyyy}".Trim();
      }
   }

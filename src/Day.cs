/*
 * Wraps one record of string-keyed values and reads it as text, numbers, dates, nested records and
 * lists, always with the invariant culture. Lookups of absent keys give null, which the typed
 * readers turn into empty text or zero; malformed records, lists or dates throw with a localized
 * message. DayProfile builds on a DayRow holding the signed-in user and answers permission and
 * role questions from its arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyteRel.Native;

internal sealed class DayRow(object data)
{
    /// <summary>
    /// Any value that is not a string-to-object dictionary is rejected at construction, so every
    /// row has a readable field map.
    /// </summary>
    private readonly IDictionary<string, object> fields = data as IDictionary<string, object> ??
        throw new InvalidOperationException(NativeLanguage.Text("Les données du cabinet sont illisibles."));
    /// <summary>
    /// A missing key gives null rather than throwing, so Text returns "" and Number returns 0 for
    /// it.
    /// </summary>
    public object Get(string key) => fields.TryGetValue(key, out var value) ? value : null;
    /// <summary>An empty record, filled through Stores.</summary>
    public DayRow() : this(new Dictionary<string, object>()) { }
    /// <summary>
    /// This is the live dictionary, not a copy: writes through it change this row.
    /// </summary>
    public IDictionary<string, object> Stores => fields;
    /// <summary>
    /// Copies this row's fields and then overwrites them with the update's, leaving both inputs
    /// unchanged; {a:1, b:2} merged with {b:3} gives {a:1, b:3}.
    /// </summary>
    internal DayRow WithUpdate(DayRow update)
    {
        var merged = new Dictionary<string, object>(fields);
        foreach (var pair in update.fields) merged[pair.Key] = pair.Value;
        return new DayRow(merged);
    }
    public string Text(string key) => Convert.ToString(Get(key), CultureInfo.InvariantCulture);
    public decimal Number(string key) => Convert.ToDecimal(Get(key), CultureInfo.InvariantCulture);
    /// <summary>
    /// A missing or null value gives null; a value that is not a dictionary throws through the
    /// constructor.
    /// </summary>
    public DayRow Child(string key) => Get(key) == null ? null : new DayRow(Get(key));
    public string Id => Text("id");
    /// <summary>
    /// Trim drops the joining space when one part is empty; both empty gives "".
    /// </summary>
    public string Name => (Text("firstName") + " " + Text("lastName")).Trim();
    public string Patient => Text("patientName");
    public string Practitioner => Text("staffMemberName");
    public string Treatment => Text("operationType");
    public string Room => Text("roomName");
    public string Status => Text("status").Trim().ToLowerInvariant();
    /// <summary>
    /// Text without an offset is read as UTC; a missing or unparseable value throws.
    /// </summary>
    public DateTimeOffset Instant(string key) =>
        DateTimeOffset.TryParse(Text(key), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value) ? value :
        throw new InvalidOperationException(NativeLanguage.Text("Une date du cabinet est illisible."));
    /// <summary>The rows listed under a key; a key that holds no list has none.</summary>
    public List<DayRow> List(string key) => Get(key) is object[] items ? List(items) : [];
    /// <summary>A row as it is, or the record it wraps; Values is a copy of its fields.</summary>
    public static DayRow From(object value) => value as DayRow ?? new DayRow(value);
    public Dictionary<string, object> Values => new(fields);
    /// <summary>
    /// A non-array throws, and each element must itself be a dictionary or the row constructor
    /// throws.
    /// </summary>
    public static List<DayRow> List(object json) => (json as object[] ?? throw new InvalidOperationException(NativeLanguage.Text("La liste reçue est illisible."))).Select(item => new DayRow(item)).ToList();
}

internal sealed class DayProfile(DayRow me)
{
    /// <summary>
    /// A missing array means no permissions; non-string entries are dropped and matching is
    /// case-sensitive.
    /// </summary>
    private readonly HashSet<string> permissions = new(((me.Get("permissions") as object[] ?? []).OfType<string>()), StringComparer.Ordinal);
    public bool IsDentist { get; } = (me.Get("roles") as object[] ?? []).Contains("ROLE_DENTIST");
    public string Role { get; } = me.Text("role");
    public bool Can(string key) => permissions.Contains(key);
    public bool CanAny(params string[] keys) => keys.Any(Can);
    public bool HasDay => Can("DASHBOARD_VIEW") || Can("APPOINTMENT_VIEW");
    public bool Finances => Can("BILLING_MANAGE") || Can("ACCOUNTING_VIEW");
}

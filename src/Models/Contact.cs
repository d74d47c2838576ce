/*
 * Immutable contact record read from JSON, with JsonIgnore helpers computed from its fields on
 * each read. Phone helpers check mobile, then work, then home.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MideVio.Models;

public sealed record Contact
{
    public int Id { get; init; }
    public int TenantId { get; init; }
    public string FirstName { get; init; } = "";
    public string? LastName { get; init; }
    public string? Company { get; init; }
    public string? Email { get; init; }
    public string? PhoneWork { get; init; }
    public string? PhoneMobile { get; init; }
    public string? PhoneHome { get; init; }
    public string? AvatarUrl { get; init; }
    public string? Notes { get; init; }
    public int? PhonebookId { get; init; }
    public DateTime? CreatedAt { get; init; }

    /// <summary>
    /// Only null parts are dropped, so a missing last name gives just the first name, but an empty
    /// one leaves a trailing space.
    /// </summary>
    [JsonIgnore]
    public string FullName => string.Join(" ", new[] { FirstName, LastName }
        .Where(s => s is not null));

    /// <summary>
    /// Uses the first character of each part, uppercased invariantly: "ana" and "ruiz" give "AR";
    /// an empty part adds nothing.
    /// </summary>
    [JsonIgnore]
    public string Initials =>
        (FirstName.Length > 0 ? FirstName[..1].ToUpperInvariant() : "") +
        (!string.IsNullOrEmpty(LastName) ? LastName[..1].ToUpperInvariant() : "");

    /// <summary>
    /// An empty-string phone is not null, so it still wins over later ones.
    /// </summary>
    [JsonIgnore]
    public string? PrimaryPhone => PhoneMobile ?? PhoneWork ?? PhoneHome;

    [JsonIgnore]
    public IReadOnlyList<(string Type, string Number)> AllPhones
    {
        get
        {
            var list = new List<(string, string)>();
            if (PhoneMobile is not null) list.Add(("Móvil", PhoneMobile));
            if (PhoneWork   is not null) list.Add(("Trabajo", PhoneWork));
            if (PhoneHome   is not null) list.Add(("Casa", PhoneHome));
            return list;
        }
    }
}

/*
 * Filters, groups and orders operator extensions for the panel. Three observable properties
 * (search text, status filter and selected number) work together with an OperatorLayout that is
 * passed in on each call. Sections drops hidden numbers and keeps extensions that pass the status
 * filter and the search. It then groups them by a key taken from the layout's group mode and sorts
 * each group. Finally it orders the groups by the rank and title pair from SectionRank. Nothing is
 * cached, so the caller must call Sections again after a property or the layout changes.
 */
namespace MideVio.Features.Operator;

using CommunityToolkit.Mvvm.ComponentModel;
using MideVio.Models;
using MideVio.Models.Operator;

/// <summary>
/// Filtro de busqueda, filtro de estado, seccionamiento y orden del panel del operador.
/// Puro (sin UI).
/// </summary>
public sealed partial class OperatorPanelViewModel : ObservableObject
{
    /// <summary>
    /// The text is trimmed on every match, so an empty or whitespace-only value lets every
    /// extension through.
    /// </summary>
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private StatusFilterOption _statusFilter = StatusFilterOption.All;
    [ObservableProperty] private string? _selectedNumber;

    public enum StatusFilterOption
    {
        All = 0,
        Favorites = 1,
        Available = 2,
        Ringing = 3,
        Talking = 4,
        Offline = 5,
    }

    /// <summary>
    /// Holds the six options in declaration order, which gives a fixed order for listing filters.
    /// </summary>
    public static readonly StatusFilterOption[] AllFilters =
    [
        StatusFilterOption.All, StatusFilterOption.Favorites, StatusFilterOption.Available,
        StatusFilterOption.Ringing, StatusFilterOption.Talking, StatusFilterOption.Offline,
    ];

    /// <summary>
    /// Offline and any value not named in an arm fall to the discard arm, so a cast outside the
    /// enum still gets "Desconectadas"; SfSymbol works the same way.
    /// </summary>
    public static string Label(StatusFilterOption f) => f switch
    {
        StatusFilterOption.All => "Todas",
        StatusFilterOption.Favorites => "Favoritos",
        StatusFilterOption.Available => "Disponibles",
        StatusFilterOption.Ringing => "Sonando",
        StatusFilterOption.Talking => "En llamada",
        _ => "Desconectadas",
    };

    /// <summary>Nombre de icono estilo SF Symbols.</summary>
    public static string SfSymbol(StatusFilterOption f) => f switch
    {
        StatusFilterOption.All => "square.grid.2x2",
        StatusFilterOption.Favorites => "star.fill",
        StatusFilterOption.Available => "checkmark.circle.fill",
        StatusFilterOption.Ringing => "bell.fill",
        StatusFilterOption.Talking => "phone.fill",
        _ => "moon.zzz.fill",
    };

    /// <summary>
    /// Extensiones visibles: no ocultas, pasan estado y busqueda, seccionadas por el modo
    /// de agrupacion activo y ordenadas dentro de cada seccion. Orden de secciones:
    /// Estado → rango de presencia (Favoritos no participa, es un filtro); Tipo → orden
    /// fijo de tipos; Personalizado → orden manual con "Sin grupo" al final; Departamento
    /// y Sin grupo → orden ordinal por titulo.
    /// </summary>
    public List<PanelSection> Sections(
        List<OperatorExtensionDTO> extensions, OperatorLayout layout) =>
        extensions
            .Where(e => !layout.Hidden.Contains(e.Number)
                        && PassesStatus(e, layout)
                        && MatchesSearch(e))
            .GroupBy(e => GroupKey(e, layout))
            .Select(g => new PanelSection(
                Id: g.Key, Title: g.Key, Items: Sort(g.ToList(), layout)))
            .OrderBy(s => SectionRank(s, layout).Item1)
            .ThenBy(s => SectionRank(s, layout).Item2, StringComparer.Ordinal)
            .ToList();

    public sealed record PanelSection(string Id, string Title, List<OperatorExtensionDTO> Items)
    {
        /// <summary>
        /// Counts members whose effective presence is busy or that are ringing, so two talking and
        /// one ringing gives 3.
        /// </summary>
        public int ActiveCount => Items.Count(e =>
            e.EffectivePresence.IsBusy() || e.IsRinging);
    }

    // --- criterio

    private bool PassesStatus(OperatorExtensionDTO ext, OperatorLayout layout) => StatusFilter switch
    {
        StatusFilterOption.All => true,
        StatusFilterOption.Favorites => layout.Favorites.Contains(ext.Number),
        StatusFilterOption.Available => ext.EffectivePresence == PresenceState.Available,
        StatusFilterOption.Ringing => ext.IsRinging,
        StatusFilterOption.Talking => ext.Presence.IsBusy(),
        _ => ext.EffectivePresence == PresenceState.Offline,
    };

    private bool MatchesSearch(OperatorExtensionDTO ext)
    {
        var q = SearchText.Trim();
        // An empty query matches everything without touching any field.
        if (q.Length == 0) return true;
        var comparison = StringComparison.CurrentCultureIgnoreCase;
        // Name, department and peer are compared culture-aware and case-insensitive, while Number
        // uses the ordinal overload; a null department or no current call counts as no match.
        return ext.Name.Contains(q, comparison)
               || ext.Number.Contains(q)
               || (ext.Department?.Contains(q, comparison) ?? false)
               || (ext.CurrentCall?.DisplayPeer.Contains(q, comparison) ?? false);
    }

    /// <summary>
    /// The key becomes both the Id and the Title of the section. In Custom mode, numbers without an
    /// entry share "Sin grupo", and an unlisted mode puts everything in one section.
    /// </summary>
    private static string GroupKey(OperatorExtensionDTO ext, OperatorLayout layout) =>
        layout.GroupMode switch
        {
            GroupMode.Department => ext.DisplayDepartment,
            GroupMode.Type => ext.Type.DisplayName(),
            GroupMode.Status => ext.EffectivePresence.Label(),
            GroupMode.Custom => layout.CustomGroups.TryGetValue(ext.Number, out var g)
                ? g : "Sin grupo",
            _ => "Todas las extensiones",
        };

    // "Sin grupo" va al final en modo Personalizado y ordena alfabeticamente en el resto.
    private static (int, string) SectionRank(PanelSection section, OperatorLayout layout)
    {
        switch (layout.GroupMode)
        {
            case GroupMode.Status:
                // The title is mapped back to the first presence state whose label equals it. A
                // title with no matching state ranks 9, and equal ranks are then ordered by
                // ordinal title.
                var states = PresenceStateExtensions.AllCases.Where(p => p.Label() == section.Title).ToList();
                return (states.Count > 0 ? states[0].SortPriority() : 9, section.Title);
            case GroupMode.Type:
                // The rank is the position in this fixed list, so "Cola" ranks 2. Type names not
                // in the list rank 9 and come after every listed one.
                var types = new[] { "Usuario", "Grupo de timbrado", "Cola", "IVR", "Conferencia" };
                var idx = Array.IndexOf(types, section.Title);
                return (idx < 0 ? 9 : idx, section.Title);
            case GroupMode.Custom:
                // Groups missing from CustomOrder get 9998. They sit after the manually ordered
                // groups and before "Sin grupo", and are ordered among themselves by ordinal
                // title.
                if (section.Title == "Sin grupo") return (9999, section.Title);
                var orderIndex = layout.CustomOrder.IndexOf(section.Title);
                return (orderIndex < 0 ? 9998 : orderIndex, section.Title);
            default:
                // Department and every other mode give rank 0, so only the ordinal title decides
                // the order.
                return (0, section.Title);
        }
    }

    /// <summary>
    /// Orden dentro de la seccion: primero los favoritos, despues segun el modo de orden.
    /// </summary>
    private static List<OperatorExtensionDTO> Sort(
        List<OperatorExtensionDTO> items, OperatorLayout layout)
    {
        // The sort works on a copy of the items. List.Sort is not stable, so items that compare
        // equal may come out in any order.
        var list = items.ToList();
        list.Sort((a, b) =>
        {
            // Los favoritos van primero en cualquier modo de orden.
            var fa = layout.Favorites.Contains(a.Number);
            var fb = layout.Favorites.Contains(b.Number);
            if (fa != fb) return fa ? -1 : 1;

            switch (layout.SortMode)
            {
                case SortMode.Status:
                    var pa = a.EffectivePresence.SortPriority();
                    var pb = b.EffectivePresence.SortPriority();
                    // Equal status priority falls back to a culture-aware, case-insensitive name
                    // comparison.
                    return pa != pb ? pa.CompareTo(pb) : ByName(a, b);
                case SortMode.Name:
                    return ByName(a, b);
                case SortMode.Number:
                    return NumericCompare(a.Number, b.Number);
                default: // Actividad: mas recientes arriba; empates → estado
                    // An extension without a current call uses DateTime.MinValue, so it sinks
                    // below those with a call, and the later start time comes first.
                    var aStart = a.CurrentCall?.StartedAt ?? DateTime.MinValue;
                    var bStart = b.CurrentCall?.StartedAt ?? DateTime.MinValue;
                    if (aStart != bStart) return bStart.CompareTo(aStart);
                    return a.EffectivePresence.SortPriority()
                        .CompareTo(b.EffectivePresence.SortPriority());
            }
        });
        return list;
    }

    private static int ByName(OperatorExtensionDTO a, OperatorExtensionDTO b) =>
        string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// If both values parse as long, they compare numerically, so "9" comes before "10". Otherwise
    /// StrCmpLogicalW compares them, which also treats runs of digits as numbers.
    /// </summary>
    private static int NumericCompare(string a, string b) =>
        long.TryParse(a, out var x) && long.TryParse(b, out var y)
            ? x.CompareTo(y)
            : StrCmpLogicalW(a, b);

    /// <summary>
    /// Imports the Windows shell function with Unicode marshalling, so this comparison only runs on
    /// Windows.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string x, string y);
}

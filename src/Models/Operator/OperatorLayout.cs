/*
 * Maps each grouping, sorting and density choice to a Spanish label and an SF Symbol name, and
 * each density to a minimum card width, and holds the operator's panel state in OperatorLayout.
 * The static arrays list the available choices of each enum in a fixed order. Each switch ends in
 * a catch-all arm, so the last choice listed there (and any value not named) shares that arm's
 * result. Clone builds new collections from the current ones, so a copy can be edited without
 * touching the original; the keys and values are strings, so copying the containers is enough.
 */
using System.Collections.Generic;

namespace MideVio.Models.Operator;

public static class PanelPreferenceExtensions
{
    public static readonly GroupMode[] GroupModes =
        new[] { GroupMode.Department, GroupMode.Type, GroupMode.Status, GroupMode.Custom, GroupMode.None };

    public static readonly SortMode[] SortModes =
        new[] { SortMode.Status, SortMode.Name, SortMode.Number, SortMode.Recent };

    public static readonly PanelDensity[] Densities =
        new[] { PanelDensity.Compact, PanelDensity.Comfortable, PanelDensity.Large };

    /// <summary>
    /// GroupMode.None has no arm of its own and gets "Sin agrupar" through the default arm.
    /// </summary>
    public static string Label(this GroupMode m) => m switch
    {
        GroupMode.Department => "Departamento",
        GroupMode.Type       => "Tipo",
        GroupMode.Status     => "Estado",
        GroupMode.Custom     => "Grupos propios",
        _                    => "Sin agrupar",
    };

    public static string SfSymbol(this GroupMode m) => m switch
    {
        GroupMode.Department => "building.2.fill",
        GroupMode.Type       => "square.grid.2x2.fill",
        GroupMode.Status     => "circle.hexagongrid.fill",
        GroupMode.Custom     => "folder.fill",
        _                    => "rectangle.grid.1x2",
    };

    /// <summary>
    /// SortMode.Recent is handled only by the default arm.
    /// </summary>
    public static string Label(this SortMode m) => m switch
    {
        SortMode.Status => "Estado",
        SortMode.Name   => "Nombre",
        SortMode.Number => "Número",
        _               => "Actividad reciente",
    };

    public static string SfSymbol(this SortMode m) => m switch
    {
        SortMode.Status => "circle.hexagongrid.fill",
        SortMode.Name   => "textformat.abc",
        SortMode.Number => "number",
        _               => "clock.arrow.circlepath",
    };

    public static string Label(this PanelDensity d) => d switch
    {
        PanelDensity.Compact     => "Compacta",
        PanelDensity.Comfortable => "Cómoda",
        _                        => "Grande",
    };

    /// <summary>
    /// PanelDensity.Large, like any unnamed value, takes the default arm here and in CardMinWidth,
    /// which gives 300.
    /// </summary>
    public static string SfSymbol(this PanelDensity d) => d switch
    {
        PanelDensity.Compact     => "square.grid.3x3.fill",
        PanelDensity.Comfortable => "square.grid.2x2.fill",
        _                        => "rectangle.grid.1x2.fill",
    };

    /// <summary>Minimum card width for WrapPanel sizing.</summary>
    public static double CardMinWidth(this PanelDensity d) => d switch
    {
        PanelDensity.Compact     => 190,
        PanelDensity.Comfortable => 230,
        _                        => 300,
    };
}

/// <summary>
/// The operator's panel preferences.
/// </summary>
public sealed class OperatorLayout
{
    /// <summary>
    /// GroupMode and SortMode start at their enum's zero value, while Density is set explicitly to
    /// Comfortable.
    /// </summary>
    public GroupMode    GroupMode    { get; set; }
    public SortMode     SortMode     { get; set; }
    public PanelDensity Density      { get; set; } = PanelDensity.Comfortable;
    /// <summary>
    /// Favorites and Hidden hold the number strings that OperatorLayoutStore passes in; a set keeps
    /// each number at most once.
    /// </summary>
    public HashSet<string>        Favorites    { get; set; } = new();
    public HashSet<string>        Hidden       { get; set; } = new();
    public Dictionary<string, string> Notes        { get; set; } = new();
    /// <summary>
    /// CustomGroups maps a number to its group name, and CustomOrder keeps group names in the
    /// operator's arranged order.
    /// </summary>
    public Dictionary<string, string> CustomGroups { get; set; } = new();
    public List<string>               CustomOrder  { get; set; } = new();

    /// <summary>
    /// Explicit deep copy. Copies every field OperatorLayoutStore.Mutate edits --
    /// a new field left out of here would be a silent no-op.
    /// </summary>
    public OperatorLayout Clone() => new()
    {
        GroupMode    = GroupMode,
        SortMode     = SortMode,
        Density      = Density,
        Favorites    = new(Favorites),
        Hidden       = new(Hidden),
        Notes        = new(Notes),
        CustomGroups = new(CustomGroups),
        CustomOrder  = new(CustomOrder),
    };
}

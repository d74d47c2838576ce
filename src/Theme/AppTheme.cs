/*
 * Defines the application's fixed colour palette as static Color fields and builds frozen
 * SolidColorBrush and LinearGradientBrush fields from them through the private Freeze and Gradient
 * helpers. Hex turns 3-, 6- or 8-digit hex strings into colours and is used for every literal
 * colour here. Brush and WithOpacity build more frozen brushes at run time, and TintExtension and
 * HexToBrushConverter pass names or hex strings into them. The class initializes every field once,
 * in declaration order, when it is first used, so any alias or brush must be declared after the
 * colour it reads.
 */
using System.Windows;
using System.Windows.Media;

namespace MideVio.Theme;

public static class AppTheme
{
    // ========== PALETA BASE PRINCIPAL ==========
    public static readonly Color Primary = Hex("1830B8");
    public static readonly Color PrimaryLight = Hex("16BBF3");
    public static readonly Color PrimaryDark = Hex("0E1F7A");
    public static readonly Color Secondary = Hex("77D128");
    public static readonly Color SecondaryLight = Hex("A5E65C");

    // ========== ACCENTS NUEVOS (del prototipo) ==========
    public static readonly Color Accent = Hex("FD79A8");
    public static readonly Color AccentOrange = Hex("E17055");
    public static readonly Color AccentYellow = Hex("FDCB6E");

    // ========== COLORES DE ESTADO ==========
    public static readonly Color Success = Hex("00B894");
    public static readonly Color Warning = Hex("F39C12");
    public static readonly Color Error = Hex("E74C3C");
    public static readonly Color Info = Hex("74B9FF");

    // ========== FONDOS ==========
    public static readonly Color Background = Hex("F8F9FE");
    public static readonly Color Surface = Colors.White;
    public static readonly Color SurfaceSecondary = Hex("F1F3F8");

    // ========== TEXTO ==========
    public static readonly Color TextPrimary = Hex("2D3436");
    public static readonly Color TextSecondary = Hex("636E72");
    public static readonly Color TextTertiary = Hex("B2BEC3");

    // ========== BORDES ==========
    public static readonly Color Border = Hex("DFE6E9");
    public static readonly Color Divider = Hex("EAEEF3");

    // ========== CONTEXTUALES ==========
    public static readonly Color CallColor = Primary;
    /// <summary>
    /// ChatColor and ForwardingColor, like CallColor, copy another palette field instead of parsing
    /// their own hex, so they follow edits to that field; this works only because their source
    /// fields are declared above them.
    /// </summary>
    public static readonly Color ChatColor = PrimaryLight;
    public static readonly Color WhatsappColor = Hex("25D366");
    public static readonly Color ForwardingColor = AccentOrange;

    // ========== SYSTEM-LIKE (Big Sur) ==========
    public static readonly Color SystemAccent = Hex("0A6CFF");        // azul nítido
    public static readonly Color SidebarBackground = Hex("EEF0F5");   // fondo del sidebar estilo source-list
    public static readonly Color CallPanelBackground = Hex("1A1A2E");  // fondo oscuro del panel de llamada

    // ========== BRUSHES ==========
    // NOTA: WPF requiere que los Freezables se congelen antes de usarse
    // desde otros hilos. Todos los brushes se exponen congelados.
    public static readonly SolidColorBrush PrimaryBrush = Freeze(Primary);
    /// <summary>
    /// Each brush reads the colour field of the same name. If a colour were moved below its brush,
    /// the brush would capture default(Color), a fully transparent black, because that colour's
    /// initializer would not have run yet.
    /// </summary>
    public static readonly SolidColorBrush PrimaryLightBrush = Freeze(PrimaryLight);
    public static readonly SolidColorBrush PrimaryDarkBrush = Freeze(PrimaryDark);
    public static readonly SolidColorBrush SecondaryBrush = Freeze(Secondary);
    public static readonly SolidColorBrush SecondaryLightBrush = Freeze(SecondaryLight);
    public static readonly SolidColorBrush AccentBrush = Freeze(Accent);
    public static readonly SolidColorBrush AccentOrangeBrush = Freeze(AccentOrange);
    public static readonly SolidColorBrush AccentYellowBrush = Freeze(AccentYellow);

    public static readonly SolidColorBrush SuccessBrush = Freeze(Success);
    public static readonly SolidColorBrush WarningBrush = Freeze(Warning);
    public static readonly SolidColorBrush ErrorBrush = Freeze(Error);
    public static readonly SolidColorBrush InfoBrush = Freeze(Info);

    public static readonly SolidColorBrush BackgroundBrush = Freeze(Background);
    public static readonly SolidColorBrush SurfaceBrush = Freeze(Surface);
    public static readonly SolidColorBrush SurfaceSecondaryBrush = Freeze(SurfaceSecondary);

    public static readonly SolidColorBrush TextPrimaryBrush = Freeze(TextPrimary);
    public static readonly SolidColorBrush TextSecondaryBrush = Freeze(TextSecondary);
    public static readonly SolidColorBrush TextTertiaryBrush = Freeze(TextTertiary);

    public static readonly SolidColorBrush BorderBrush = Freeze(Border);
    public static readonly SolidColorBrush DividerBrush = Freeze(Divider);

    public static readonly SolidColorBrush CallColorBrush = Freeze(CallColor);
    public static readonly SolidColorBrush ChatColorBrush = Freeze(ChatColor);
    public static readonly SolidColorBrush WhatsappColorBrush = Freeze(WhatsappColor);
    public static readonly SolidColorBrush ForwardingColorBrush = Freeze(ForwardingColor);

    public static readonly SolidColorBrush SystemAccentBrush = Freeze(SystemAccent);
    public static readonly SolidColorBrush SidebarBackgroundBrush = Freeze(SidebarBackground);
    public static readonly SolidColorBrush CallPanelBackgroundBrush = Freeze(CallPanelBackground);

    public static readonly SolidColorBrush WhiteBrush = Freeze(Colors.White);
    public static readonly SolidColorBrush TransparentBrush = Freeze(Colors.Transparent);

    // ========== GRADIENTES (Big Sur toolbar primary → menta) ==========
    public static readonly LinearGradientBrush PrimaryGradient = Gradient(Primary, PrimaryLight, new(0, 0), new(1, 1));
    /// <summary>
    /// Start and end points are relative to the painted element's bounds, so (0,0)→(1,1) runs
    /// corner to corner and (0,0.5)→(1,0.5) runs left to right at mid-height. HeaderGradient
    /// repeats the hex strings of Primary and PrimaryLight rather than reading those fields, so
    /// editing the fields leaves it unchanged.
    /// </summary>
    public static readonly LinearGradientBrush HeaderGradient = Gradient(Hex("1830B8"), Hex("16BBF3"), new(0, 0.5), new(1, 0.5));
    public static readonly LinearGradientBrush CallGradient = Gradient(Hex("00B894"), Hex("00CEC9"), new(0, 0), new(1, 1));
    public static readonly LinearGradientBrush EndCallGradient = Gradient(Hex("E74C3C"), Hex("FD79A8"), new(0, 0), new(1, 1));

    // ========== COLORES SHADOW ==========
    public static readonly Color CardShadowColor = Colors.Black;
    /// <summary>
    /// Parses the same hex string as Primary separately, so it does not follow edits to Primary.
    /// </summary>
    public static readonly Color ButtonShadowColor = Hex("1830B8");

    public const double CardShadowOpacity = 0.06;
    public const double CardShadowRadius = 12;
    public const double ButtonShadowOpacity = 0.3;
    public const double ButtonShadowRadius = 8;

    public const double RadiusMD = 10;

    // ========== HELPERS ==========
    public static Color Hex(string hex)
    {
        // Only hex digits survive, so a leading '#' or spaces are dropped. A "0x" prefix leaves
        // its '0' behind, though: "0xABC" becomes "0ABC", four digits, and falls to black.
        var clean = new string(hex.Where(Uri.IsHexDigit).ToArray());
        // An empty result is mapped to 0 because Convert.ToUInt32 would throw on an empty string.
        // More than eight digits overflow a uint and throw before the length switch is reached.
        uint value = clean.Length > 0 ? Convert.ToUInt32(clean, 16) : 0;
        // Three digits are doubled one by one: "ABC" gives 0xABC, then 0xA*0x11=0xAA,
        // 0xB*0x11=0xBB and 0xC*0x11=0xCC. Six digits read as RRGGBB, so "123456" gives R=0x12,
        // G=0x34, B=0x56. Eight digits read as AARRGGBB. Any other length gives opaque black.
        return clean.Length switch
        {
            3 => Color.FromRgb((byte)((value >> 8) * 0x11), (byte)((value >> 4 & 0xF) * 0x11), (byte)((value & 0xF) * 0x11)),
            6 => Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value),
            8 => Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value),
            _ => Color.FromRgb(0, 0, 0),
        };
    }

    /// <summary>
    /// Scales the existing alpha instead of replacing it. Opacity is first clamped to 0..1, so
    /// A=255 with 0.5 gives Math.Round(127.5)=128, and A=128 with 0.5 gives 64.
    /// </summary>
    public static Color WithOpacity(this Color c, double opacity)
        => Color.FromArgb((byte)Math.Round(c.A * Math.Clamp(opacity, 0, 1)), c.R, c.G, c.B);

    /// <summary>
    /// Opacity of 1 or more skips WithOpacity, so alpha from an eight-digit hex is kept as is. Each
    /// call returns a new frozen brush; nothing is cached.
    /// </summary>
    public static SolidColorBrush Brush(Color c, double opacity = 1)
        => Freeze(opacity >= 1 ? c : c.WithOpacity(opacity));

    /// <summary>
    /// Invalid or oddly sized hex strings behave exactly as in Hex: black, or an exception for more
    /// than eight digits.
    /// </summary>
    public static SolidColorBrush Brush(string hex, double opacity = 1) => Brush(Hex(hex), opacity);

    /// <summary>
    /// A frozen brush cannot be changed afterwards; setting its Color throws
    /// InvalidOperationException, so callers that need a different colour must request a new brush.
    /// </summary>
    private static SolidColorBrush Freeze(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Frozen for the same reason as the solid brushes, so its stops and points are fixed once
    /// created.
    /// </summary>
    private static LinearGradientBrush Gradient(Color a, Color b, Point start, Point end)
    {
        var g = new LinearGradientBrush(a, b, start, end);
        g.Freeze();
        return g;
    }
}

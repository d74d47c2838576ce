using System;
using System.Diagnostics;
using System.Reflection;

namespace MideVio.App;

/// <summary>App-wide configuration constants and runtime state.</summary>
public static class AppConfig
{
    public static string AppVersion { get; } =
        Assembly.GetExecutingAssembly().GetName().Version is { } v
            ? $"{v.Major}.{v.Minor}.{v.Build}"
            : "1.0";

    public static string BuildNumber { get; } =
        FileVersionInfo.GetVersionInfo(Environment.ProcessPath ?? string.Empty)
            .FilePrivatePart.ToString();

    /// <summary>
    /// Whether this is a sandbox/staging build; always false in this build.
    /// </summary>
    public static bool IsSandbox => false;
}

using System;

namespace MideVio.Components;

/// <summary>Um botão de <see cref="MacAlert"/>: texto, papel e acção ao clicar.</summary>
public sealed record AlertButton(string Title, AlertRole Role = AlertRole.Default, Action? Action = null);

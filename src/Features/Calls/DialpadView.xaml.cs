/*
 * A WPF dialpad control that builds twelve digit buttons in code and appends each digit to a
 * number box. It places a call through the shared SIP manager when the box is non-empty and the
 * manager reports a registered state. While loaded, it listens to the manager's property changes
 * to refresh the registration line, the call button and the error banner. It also hooks the host
 * window's KeyDown so that Return can place a call from anywhere. The Return handling and the call
 * button both depend on the same CanCall check.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MideVio.Core.Extensions;
using MideVio.Core.SIP;
using MideVio.Core.Storage;
using MideVio.Features.Calls;
using MideVio.Navigation;
using MideVio.Theme;

namespace MideVio.Features.Calls;

/// <summary>
/// Standalone dialpad control.
/// </summary>
public partial class DialpadView : UserControl
{
    /// <summary>
    /// Captured on Loaded so that Unloaded detaches the handler from the same window instance; it
    /// is set to null afterward.
    /// </summary>
    private Window? _window;
    private readonly SIPManager _sipManager = SIPManager.Shared;

    /// <summary>
    /// BuildKeypad adds these to the keypad panel row by row, left to right, giving twelve buttons
    /// in this order.
    /// </summary>
    private static readonly string[][] Keys =
    [
        ["1", "2", "3"],
        ["4", "5", "6"],
        ["7", "8", "9"],
        ["*", "0", "#"],
    ];

    public DialpadView()
    {
        InitializeComponent();
        // Keys are built once per instance in the constructor, so repeated Loaded/Unloaded cycles
        // never duplicate them.
        BuildKeypad();

        Loaded += (_, _) =>
        {
            // Subscribing here and unsubscribing in Unloaded stops the shared manager's event from
            // holding a reference to a view that is no longer shown.
            _sipManager.PropertyChanged += OnSipChanged;
            UpdateStatus();
            UpdateCallButton();
            UpdateError();

            // Return anywhere in the window places the call, unless
            // another text box has focus.
            _window = Window.GetWindow(this);
            if (_window != null)
            {
                _window.KeyDown += OnWindowKeyDown;
            }

            // Focus the number box unless the sidebar is being
            // navigated by keyboard.
            if (!MainSidebarView.KeyboardNavigating)
            {
                // Focus is deferred through the dispatcher so it is requested after the current
                // loading work finishes.
                Dispatcher.BeginInvoke(() => Keyboard.Focus(NumberBox));
            }
        };

        Unloaded += (_, _) =>
        {
            _sipManager.PropertyChanged -= OnSipChanged;
            if (_window != null)
            {
                _window.KeyDown -= OnWindowKeyDown;
            }
            _window = null;
        };
    }

    /// <summary>
    /// Window‑level Return places a call with the entered number when
    /// calling is possible. Text boxes other than the number box keep
    /// their own Return handling.
    /// </summary>
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // When the number box has focus, NumberBox_KeyDown marks Return handled before it bubbles
        // up to the window, so the call is not placed twice.
        if (e.Handled || e.Key != Key.Enter || !CanCall)
        {
            return;
        }

        if (Keyboard.FocusedElement is TextBox focusedBox && focusedBox != NumberBox)
        {
            return;
        }

        MakeCall();
        e.Handled = true;
    }

    private void OnSipChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A registration change alters both the status line and CanCall, so the call button is
        // refreshed too.
        if (e.PropertyName == nameof(SIPManager.RegistrationState))
        {
            UpdateStatus();
            UpdateCallButton();
        }
        if (e.PropertyName == nameof(SIPManager.LastCallError))
        {
            UpdateError();
        }
    }

    // MARK: - Status

    private void UpdateStatus()
    {
        KeychainManager keychain = KeychainManager.Shared;
        // Fallback chain: the stored short extension, else one derived from the SIP username, else
        // from the "—" placeholder.
        string extension = keychain.Get(KeychainManager.Key.SipExtensionShort)
            ?? Formatting.ShortExtension(keychain.Get(KeychainManager.Key.SipUsername) ?? "—");
        string? displayName = keychain.Get(KeychainManager.Key.SipDisplayName);
        SIPRegistrationState state = _sipManager.RegistrationState;

        StatusDot.Fill = AppTheme.Brush(state.StatusColor, 1);
        StatusText.Text = state.DisplayName;
        ExtText.Text = $"Ext. {extension}";

        bool hasDid = !string.IsNullOrEmpty(displayName);
        // The separator and DID text are shown only for a non-empty display name; the text is
        // assigned either way.
        DidSep.Visibility = DidText.Visibility = hasDid ? Visibility.Visible : Visibility.Collapsed;
        DidText.Text = $"DID: {displayName}";
    }

    // MARK: - Keypad

    private void BuildKeypad()
    {
        foreach (string[] row in Keys)
        {
            foreach (string digit in row)
            {
                Keypad.Children.Add(DialKey(digit));
            }
        }
    }

    private Button DialKey(string digit)
    {
        var label = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        label.Children.Add(new TextBlock
        {
            Text = digit,
            FontFamily = AppTypography.Poppins,
            FontWeight = FontWeights.Light,
            FontSize = 28,
            Foreground = AppTheme.TextPrimaryBrush,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight,
            LineHeight = 32,
        });
        // Digits without letters get an empty subtitle, and the block's fixed Height of 11 keeps
        // their digit level with lettered keys. For example, "ABC" becomes A, hair space, B, hair
        // space, C.
        string subtitle = Subtitle(digit);
        label.Children.Add(new TextBlock
        {
            // Wide‑letterspaced T9 subtitle, hair spaces between characters.
            Text = string.Join("\u200A", subtitle.ToCharArray()),
            FontFamily = AppTypography.System,
            FontWeight = FontWeights.Medium,
            FontSize = 8,
            Foreground = AppTheme.TextTertiaryBrush,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0),
            Height = 11,
        });

        var tile = new Border
        {
            Height = 52,
            CornerRadius = new CornerRadius(10),
            Background = AppTheme.SurfaceBrush,
            Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 2, Direction = 270, Opacity = 0.06 },
            Margin = new Thickness(4),
            Child = label,
        };

        var btn = new Button
        {
            Style = (Style)FindResource("PlainButton"),
            Content = tile,
        };
        btn.Click += (_, _) =>
        {
            // Changing Text fires NumberBox_TextChanged, which refreshes backspace visibility and
            // the call button. The caret moves to the end so typing continues after the tapped
            // digit.
            NumberBox.Text += digit;
            NumberBox.CaretIndex = NumberBox.Text.Length;
        };
        return btn;
    }

    /// <summary>
    /// Only 2 through 9 carry letters; 1, 0, * and # fall to the empty default.
    /// </summary>
    private static string Subtitle(string digit) => digit switch
    {
        "2" => "ABC",
        "3" => "DEF",
        "4" => "GHI",
        "5" => "JKL",
        "6" => "MNO",
        "7" => "PQRS",
        "8" => "TUV",
        "9" => "WXYZ",
        _ => "",
    };

    // MARK: - Call

    private bool CanCall => NumberBox.Text.Length > 0 && _sipManager.RegistrationState.IsRegistered;

    private void UpdateCallButton()
    {
        // CanCall is recomputed on each call from the text length and the current registration
        // state.
        CallButtonBg.Background = CanCall ? AppTheme.SuccessBrush : AppTheme.TextTertiaryBrush;
        CallButton.IsEnabled = CanCall;
        // Opacity is pinned at 1, so the disabled state is shown by the grey background alone.
        CallButton.Opacity = 1;
    }

    private void UpdateError()
    {
        string? error = _sipManager.LastCallError;
        // Only null hides the banner; an empty string would still show it.
        ErrorBox.Visibility = error != null ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Text = error ?? "";
    }

    private void NumberBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        BackspaceButton.Visibility = NumberBox.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateCallButton();
    }

    private void NumberBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && CanCall)
        {
            MakeCall();
            e.Handled = true;
        }
    }

    private void Backspace_Click(object sender, RoutedEventArgs e)
    {
        if (NumberBox.Text.Length > 0)
        {
            // The range drops the last character, for example "1234" becomes "123"; the length
            // guard avoids slicing an empty string.
            NumberBox.Text = NumberBox.Text[..^1];
        }
    }

    private void Call_Click(object sender, RoutedEventArgs e) => MakeCall();

    private void DismissError_Click(object sender, RoutedEventArgs e)
    {
        _sipManager.LastCallError = null;
    }

    private void MakeCall()
    {
        // Call_Click reaches this method without checking CanCall, so the empty-text guard sits
        // here as well.
        if (NumberBox.Text.Length == 0)
        {
            return;
        }
        _sipManager.MakeCall(NumberBox.Text.Trim(), null);
        // Clearing the box fires TextChanged, which hides backspace and disables the call button
        // until a new digit is entered.
        NumberBox.Text = "";
    }
}

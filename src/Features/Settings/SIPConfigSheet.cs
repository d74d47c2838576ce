/*
 * Builds the SIP account form, fills it from KeychainManager.Shared, and on save hands a
 * SIPAccountConfig to SIPManager.Shared and dismisses the sheet. The constructor creates the
 * controls, lays them out, loads the stored values, and only then attaches change handlers. Save
 * stays disabled until username, password and domain are all non-empty. Save is reachable through
 * the button or Ctrl+Enter.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MideVio.Components;
using MideVio.Core.SIP;
using MideVio.Core.Storage;
using MideVio.Theme;

namespace MideVio.Features.Settings;

/// <summary>SIP configuration form shown in a <see cref="Components.Sheet"/>.
/// Keyboard: Ctrl+Enter saves.</summary>
public sealed class SIPConfigSheet : UserControl
{
	/// <summary>
	/// Both Save and UpdateSaveEnabled read these controls, so they live beyond the constructor.
	/// </summary>
	private readonly TextBox _username;
	private readonly PasswordBox _password;
	private readonly TextBox _domain;
	private readonly TextBox _port;
	private readonly ComboBox _transport;
	private readonly Button _save;

	public SIPConfigSheet()
	{
		_username = new TextBox { Style = Ui.S("RoundedTextBox") };
		_password = new PasswordBox { Style = Ui.S("RoundedPasswordBox") };
		_domain = new TextBox { Style = Ui.S("RoundedTextBox") };
		// This "5060" is only an initial value, because the stored port, or the same fallback,
		// replaces it during loading.
		_port = new TextBox { Style = Ui.S("RoundedTextBox"), Text = "5060" };
		_transport = new ComboBox { Style = Ui.S("MacPopupButton") };
		Background = AppTheme.BackgroundBrush;

		Features.Operator.OpUI.AutoName(_username);   Features.Operator.OpUI.AutoName(_password);
		Features.Operator.OpUI.AutoName(_domain, null, "Servidor");
		Features.Operator.OpUI.AutoName(_port);       Features.Operator.OpUI.AutoName(_transport);

		Features.Operator.OpUI.Tip(_username, "Usuario SIP"); Features.Operator.OpUI.Tip(_password, "Contraseña SIP"); Features.Operator.OpUI.Tip(_domain, "Dominio SIP");

		Mac.SetPlaceholder(_username, "Usuario SIP");
		Mac.SetPlaceholder(_domain, "Dominio SIP");
		Mac.SetPlaceholder(_port, "Puerto");

		// Each item is a Ui.Opt record, and SelectedValuePath "Value" makes SelectedValue the
		// SIPTransport itself rather than the record. That lets loading and Save work with enum
		// values directly.
		_transport.ItemsSource = SIPTransportExtensions.AllCases.Select(t => new Ui.Opt(t.Raw(), t)).ToList();
		_transport.SelectedValuePath = "Value";

		var header = Ui.SheetHeader("Configuración SIP", "Cancelar", () => Sheet.Dismiss(this));

		var credSec = Ui.FormSection("Cuenta SIP",
			Ui.FormRow("Usuario SIP", _username),
			Ui.FormRow("Contraseña SIP", _password));
		Features.Operator.OpUI.AssignA11y(credSec, "Configuración SIP");
		var serverSec = Ui.FormSection("Servidor",
			Ui.FormRow("Dominio SIP", _domain),
			Ui.FormRow("Puerto", _port),
			Ui.FormRow("Transporte", _transport, 120));
		Features.Operator.OpUI.AssignA11y(serverSec, "Servidor");
		var note = Ui.FormSection(null,
			Ui.FormNote("Tu empresa gestiona estos datos y este ordenador los vuelve a descargar cada minuto: un cambio hecho aquí se sustituye en la siguiente sincronización. Para cambiarlos de forma permanente, pídeselo a tu administrador."));
		Features.Operator.OpUI.AssignA11y(note, "Aviso de credenciales gestionadas");

		var form = new StackPanel { Margin = new Thickness(20, 16, 20, 4) };
		form.Children.Add(credSec);
		form.Children.Add(serverSec);
		form.Children.Add(note);

		_save = Ui.MacButton("Guardar", Save, prominent: true);
		var footer = Ui.HStack(0, null, _save);
		footer.Margin = new Thickness(16);

		var root = new DockPanel();
		// DockPanel lays out children in the order they are added. The header and a divider go on
		// top, and the footer and a divider go on the bottom. The ScrollViewer is added last, so
		// it fills the space left between them.
		foreach (var pinned in new UIElement[] { header, Ui.Divider() })
		{ DockPanel.SetDock(pinned, Dock.Top); root.Children.Add(pinned); }
		DockPanel.SetDock(footer, Dock.Bottom);
		root.Children.Add(footer);
		var bottomDivider = Ui.Divider();
		DockPanel.SetDock(bottomDivider, Dock.Bottom);
		root.Children.Add(bottomDivider);
		root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = form });
		Content = root;

		var store = KeychainManager.Shared;
		// A missing stored value leaves the field empty, except the port, which falls back to
		// "5060". An unparsable transport falls back to the enum default.
		_username.Text = store.Get(KeychainManager.Key.SipUsername) ?? "";
		_password.Password = store.Get(KeychainManager.Key.SipPassword) ?? "";
		_domain.Text = store.Get(KeychainManager.Key.SipDomain) ?? "";
		_port.Text = store.Get(KeychainManager.Key.SipPort) ?? "5060";
		_transport.SelectedValue = SIPTransportExtensions.Parse(store.Get(KeychainManager.Key.SipTransport)) ?? default;

		// Port and transport get no handler because they do not affect whether Save is enabled.
		_username.TextChanged += (_, _) => UpdateSaveEnabled();
		_domain.TextChanged += (_, _) => UpdateSaveEnabled();
		_password.PasswordChanged += (_, _) => UpdateSaveEnabled();
		// The handlers were attached after loading, so this call sets the initial state from the
		// loaded values.
		UpdateSaveEnabled();

		// Ctrl+Enter saves.
		PreviewKeyDown += (_, e) =>
		{
			// PreviewKeyDown tunnels down from the sheet, so it sees Return before the focused
			// field does. Checking IsEnabled applies the same rule as the button.
			if (e.Key == System.Windows.Input.Key.Return && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0 && _save.IsEnabled)
			{
				Save();
				e.Handled = true;
			}
		};
	}

	/// <summary>Save is enabled once username, password and domain are filled in.</summary>
	private void UpdateSaveEnabled() =>
		_save.IsEnabled = _username.Text.Length > 0 && _password.Password.Length > 0 && _domain.Text.Length > 0;

	private void Save()
	{
		var username = _username.Text;
		var password = _password.Password;
		var domain = _domain.Text;
		// Port text "5080" gives 5080, while "abc" or an empty field gives 5060. With no transport
		// selected, the enum default is used.
		var config = new SIPAccountConfig(
			username, password, domain,
			int.TryParse(_port.Text, out var p) ? p : 5060,
			_transport.SelectedValue is SIPTransport t ? t : default);

		// Configure is called before Register.
		SIPManager.Shared.Configure(config);
		SIPManager.Shared.Register();

		// Passes true here, whereas the header's Cancel action dismisses without it.
		Sheet.Dismiss(this, true);
	}
}

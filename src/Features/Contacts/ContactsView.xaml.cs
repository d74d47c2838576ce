/*
 * Shows a contact directory that is switched between the app's contacts and the device's contacts,
 * with a search box and a detail pane. Every relevant view-model property change makes RenderList
 * drop all rows and rebuild them from scratch. While it builds app contacts, it fills three
 * id-keyed tables: row cards, their text elements, and visual order. Selection, highlighting and
 * arrow-key movement all work from these tables. The selection itself survives rebuilds, so the
 * row with the same Id is highlighted again afterwards. Contacts are fetched only after Loaded,
 * app directory first, then device contacts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using MideVio.App;
using MideVio.Components;
using MideVio.Core.Extensions;
using MideVio.Core.SIP;
using MideVio.Models;
using MideVio.Theme;

namespace MideVio.Features.Contacts;

/// <summary>
/// Directorio de contactos — lista filtrable con detalle.
/// </summary>
public partial class ContactsView
{
    /// <summary>
    /// Owned by this view. Its PropertyChanged is the only path that re-renders the list after
    /// construction.
    /// </summary>
    private readonly ContactsViewModel _viewModel = new();
    /// <summary>
    /// RenderList never clears this, so a selection persists across searches, source switches and
    /// refreshes. Null means the detail pane shows the placeholder.
    /// </summary>
    private Contact? _selectedContact;

    /// <summary>Tarjeta de fila + textos para marcar la selección sin reconstruir la lista.</summary>
    private readonly Dictionary<int, Border> _rows = new();
    /// <summary>
    /// Only app-contact rows get entries here and in _rows, so device rows can never appear
    /// selected.
    /// </summary>
    private readonly Dictionary<int, (TextBlock Name, TextBlock? Phone, Button? Call)> _rowTexts = new();
    /// <summary>Orden visual — guía la navegación con flechas.</summary>
    private readonly List<Contact> _order = new();

    public ContactsView()
    {
        InitializeComponent();
        _viewModel.PropertyChanged += (_, e) =>
        {
            // Any other property name, such as Error on its own, does not trigger a rebuild.
            switch (e.PropertyName)
            {
                case nameof(ContactsViewModel.SearchQuery):
                case nameof(ContactsViewModel.SelectedSource):
                case nameof(ContactsViewModel.Contacts):
                case nameof(ContactsViewModel.DeviceContacts):
                case nameof(ContactsViewModel.IsLoading):
                case nameof(ContactsViewModel.ContactsPermissionDenied):
                    RenderList();
                    break;
            }
        };
        // At this point the view is not yet in a window, so GetWindow returns null and only the
        // placeholder is set.
        ShowDetail();
        RenderList();
        ListPanel.IsKeyboardFocusWithinChanged += (_, _) => UpdateSelectionVisuals();
        // The two awaits run in sequence. Each fetch raises its own property changes, so the list
        // may render twice.
        Loaded += async (_, _) =>
        {
            await _viewModel.FetchContacts();
            await _viewModel.FetchDeviceContacts();
        };
    }

    private void Source_Checked(object sender, RoutedEventArgs e)
    {
        // Returns while the XAML is still loading and SourceDevice is not yet assigned, in case a
        // default-checked button raises Checked early.
        if (_viewModel is null || SourceDevice is null) return;
        _viewModel.SelectedSource =
            SourceDevice.IsChecked == true ? ContactSource.Device : ContactSource.App;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Reloads only the source currently shown.
        if (_viewModel.SelectedSource == ContactSource.App)
            await _viewModel.FetchContacts();
        else
            await _viewModel.FetchDeviceContacts();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_viewModel is null) return;
        // Assigning SearchQuery re-renders through PropertyChanged. The clear button appears only
        // while there is text.
        _viewModel.SearchQuery = SearchBox.Text;
        ClearSearch.Visibility = SearchBox.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Setting Text raises TextChanged, which resets the query and hides this button.
    /// </summary>
    private void ClearSearch_Click(object sender, RoutedEventArgs e) => SearchBox.Text = "";

    private void RenderList()
    {
        if (ListPanel is null) return;
        ListPanel.Children.Clear();
        _rows.Clear();
        _rowTexts.Clear();
        _order.Clear();

        // While loading, only the spinner is visible and the lookup tables stay empty.
        LoadingSpinner.Visibility = _viewModel.IsLoading ? Visibility.Visible : Visibility.Collapsed;
        if (_viewModel.IsLoading)
        {
            MessageState.Visibility = ListScroll.Visibility = Visibility.Collapsed;
            return;
        }

        if (_viewModel.SelectedSource == ContactSource.App) RenderAppContacts();
        else RenderDeviceContacts();
    }

    private void ShowMessage(string icon, string title, string? subtitle = null)
    {
        ListScroll.Visibility = Visibility.Collapsed;
        MessageState.Visibility = Visibility.Visible;
        MessageIcon.Symbol = icon;
        MessageTitle.Text = title;
        MessageSubtitle.Text = subtitle ?? "";
        // A null subtitle hides the line entirely instead of leaving an empty gap.
        MessageSubtitle.Visibility = subtitle is not null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowList()
    {
        MessageState.Visibility = Visibility.Collapsed;
        ListScroll.Visibility = Visibility.Visible;
    }

    private void RenderAppContacts()
    {
        // A failed request is not an empty directory.
        if (_viewModel.Error is { } error)
        {
            ShowMessage("exclamationmark.triangle", error, "Comprueba la conexión y pulsa Actualizar.");
            return;
        }
        // An empty query reads as "Sin contactos", while any typed text reads as "Sin resultados".
        if (_viewModel.FilteredContacts.Count == 0)
        {
            ShowMessage("person.crop.circle.badge.questionmark",
                _viewModel.SearchQuery.Length == 0 ? "Sin contactos" : "Sin resultados");
            return;
        }
        ShowList();
        foreach (var (letter, contacts) in _viewModel.GroupedContacts)
        {
            ListPanel.Children.Add(SectionHeader(letter));
            foreach (var contact in contacts)
            {
                // Each row gets focus, activation, mouse and key handling, plus an automation id
                // built from the contact Id.
                var row = SelectableRow(ContactRow(contact));
                // El ActionBorder es reutilizado por la lista de llamadas: el
                // teclado debe sentirse también aquí (Tab, Intro / Espacio,
                // anillo de foco y nombre accesible) sin tocar su uso en Recent.
                row.Focusable = true;
                KeyboardActivation.Ring(row);
                System.Windows.Automation.AutomationProperties.SetName(row, contact.FullName);
                System.Windows.Automation.AutomationProperties.SetAutomationId(row, $"contacto:{contact.Id}");
                if (row is ActionBorder actionRow)
                    actionRow.Activate = () => Select(contact);
                row.MouseLeftButtonUp += (_, _) =>
                {
                    // Mismo motivo que en Login: el clic no capturado no mueve
                    // el foco y WatchFocusPrefix cerraría la ventana por sorpresa.
                    row.Focus();
                    Select(contact);
                };
                // Each row passes its own contact as the starting point for arrow movement.
                row.KeyDown += (_, e) => MoveSelection(contact, e);
                _rows[contact.Id] = row;
                // Recovers the name, phone and call elements that RowLayout stored in the grid's
                // Tag. The tuple shape here must match what RowLayout assigns.
                _rowTexts[contact.Id] = ((TextBlock, TextBlock?, Button?))((FrameworkElement)row.Child).Tag;
                // _order follows the grouped display order, so arrow movement passes straight
                // across section headers.
                _order.Add(contact);
                ListPanel.Children.Add(row);
            }
        }
        // Reapplies the highlight for the surviving selection after the rebuild.
        UpdateSelectionVisuals();
    }

    /// <summary>
    /// La lista recibe foco unas filas enteras (cada tarjeta es Focusable y el
    /// botón de llamar también) y muchos contactos desbordan la vista: sin esto
    /// las flechas se comían el foco en la última fila y la lista se paraba.
    /// </summary>
    private void MoveSelection(Contact from, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Space)
        {
            // Selects only when the key came from the row card itself. Enter on the call button
            // inside the row is left to that button.
            if (e.OriginalSource is FrameworkElement fe
                && _rows.TryGetValue(from.Id, out var row) && ReferenceEquals(fe, row))
            {
                Select(from);
                e.Handled = true;
            }
            return;
        }
        // Keys other than Enter, Space, Up and Down keep their default handling.
        if (e.Key is not (Key.Down or Key.Up)) return;

        // Up and Down are handled even at the list ends, so focus stays on the edge row instead of
        // leaving the list.
        e.Handled = true;
        // With five contacts, Down from index 4 gives 5 and stops, and Up from index 0 gives -1
        // and stops. If the contact is missing from _order, FindIndex gives -1, so Down lands on
        // the first entry.
        var index = _order.FindIndex(c => c.Id == from.Id)
                    + (e.Key == Key.Down ? 1 : -1);
        if (index < 0 || index >= _order.Count) return;

        var target = _order[index];
        Select(target);
        if (_rows.TryGetValue(target.Id, out var targetRow))
        {
            // BringIntoView makes the enclosing scroll viewer scroll until the newly focused row
            // is visible.
            targetRow.Focus();
            targetRow.BringIntoView();
        }
    }

    private void RenderDeviceContacts()
    {
        if (_viewModel.ContactsPermissionDenied)
        {
            ShowMessage("lock.shield", "Acceso denegado",
                "Permite el acceso en Configuración > Privacidad y seguridad > Contactos");
            return;
        }
        // Unlike the app list, this message does not distinguish an empty search from an empty
        // address book.
        if (_viewModel.FilteredDeviceContacts.Count == 0)
        {
            ShowMessage("person.crop.circle.badge.questionmark", "Sin contactos");
            return;
        }
        ShowList();
        foreach (var (letter, contacts) in _viewModel.GroupedDeviceContacts)
        {
            ListPanel.Children.Add(SectionHeader(letter));
            // Device rows get no focus, click or key handling and are not recorded in _rows or
            // _order.
            foreach (var contact in contacts) ListPanel.Children.Add(SelectableRow(DeviceContactRow(contact)));
        }
    }

    private TextBlock SectionHeader(string letter) => new()
    {
        Text = letter, Style = (Style)FindResource("Caption1"), FontWeight = FontWeights.Bold,
        Foreground = AppTheme.PrimaryBrush, Margin = new Thickness(8, 10, 8, 4),
    };

    /// <summary>
    /// A transparent background, unlike a null one, makes the whole card hit-testable for clicks.
    /// </summary>
    private static Border SelectableRow(FrameworkElement content) =>
        new ActionBorder { CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 4, 8, 4),
            Background = Brushes.Transparent, Child = content };

    private void Select(Contact contact)
    {
        // Compares by Id, so re-selecting the same contact, even a refreshed instance, neither
        // swaps the stored object nor rebuilds the detail pane.
        if (_selectedContact?.Id == contact.Id) return;
        _selectedContact = contact;
        UpdateSelectionVisuals();
        ShowDetail();
    }

    /// <summary>La selección va en color sistema cuando la lista tiene el foco
    /// real; si no, un tono gris que no copia el azul-violeta de la identidad.</summary>
    private void UpdateSelectionVisuals()
    {
        // The accent colour depends on keyboard focus being anywhere inside the list, including on
        // a call button.
        var hasFocus = ListPanel.IsKeyboardFocusWithin;
        foreach (var (id, row) in _rows)
        {
            var selected = id == _selectedContact?.Id;
            var active = selected && hasFocus;
            // There are three states: unselected is transparent; selected with focus uses the
            // accent colour with white text; selected without focus uses the 0.08 black brush with
            // normal text colours.
            row.Background = !selected ? Brushes.Transparent
                : active ? AppTheme.SystemAccentBrush : AppTheme.Brush(Colors.Black, 0.08);

            if (_rowTexts.TryGetValue(id, out var texts))
            {
                texts.Name.Foreground = active ? Brushes.White : AppTheme.TextPrimaryBrush;
                if (texts.Phone is not null)
                    texts.Phone.Foreground = active ? AppTheme.Brush(Colors.White, 0.8) : AppTheme.TextTertiaryBrush;
                // Rows without a phone have no call button, so only existing icons are recoloured.
                if (texts.Call?.Content is SfIcon icon)
                    icon.Foreground = active ? Brushes.White : AppTheme.SuccessBrush;
            }
        }
    }

    private FrameworkElement ContactRow(Contact contact)
    {
        var avatar = new AvatarView
        {
            NameText = contact.FullName, ImageUrl = contact.AvatarUrl, Size = 36,
            BackgroundColor = AppTheme.Primary,
        };
        // The call button exists only when PrimaryPhone is non-null. The lambda captures that
        // phone number.
        return RowLayout(avatar, contact.FullName, contact.PrimaryPhone,
            contact.PrimaryPhone is { } phone ? () => SIPManager.Shared.MakeCall(phone, contact.FullName) : null,
            "Llamar a " + contact.FullName);
    }

    private FrameworkElement DeviceContactRow(DeviceContact contact)
    {
        var avatar = new Grid { Width = 36, Height = 36 };
        avatar.Children.Add(new Ellipse { Fill = AppTheme.Brush(AppTheme.Primary, 0.15) });
        avatar.Children.Add(new TextBlock
        {
            Text = contact.Initials.Length == 0 ? "?" : contact.Initials,
            FontFamily = AppTypography.System, FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = AppTheme.PrimaryBrush,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        });
        // An empty name is displayed as "(Sin nombre)", but the call still receives the raw
        // FullName.
        return RowLayout(avatar, contact.FullName.Length == 0 ? "(Sin nombre)" : contact.FullName,
            contact.PrimaryPhone,
            contact.PrimaryPhone is { } phone ? () => SIPManager.Shared.MakeCall(phone, contact.FullName) : null,
            "Llamar");
    }

    /// <summary>Fila común: avatar · nombre + teléfono · botón de llamar.</summary>
    private FrameworkElement RowLayout(FrameworkElement leading, string name, string? phone,
        Action? onCall, string help)
    {
        // The layout has three columns: an auto-sized avatar, a star-width info column taking the
        // remaining space, and an auto-sized call button.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        leading.Margin = new Thickness(0, 0, 10, 0);
        leading.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(leading);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var nameText = new TextBlock { Text = name, Style = (Style)FindResource("BodyMedium"),
            Foreground = AppTheme.TextPrimaryBrush };
        info.Children.Add(nameText);
        TextBlock? phoneText = null;
        // Without a phone, the second line is omitted and the Phone slot in the Tag stays null.
        if (phone is not null)
        {
            phoneText = new TextBlock { Text = phone, Style = (Style)FindResource("Caption1"),
                Foreground = AppTheme.TextTertiaryBrush, Margin = new Thickness(0, 2, 0, 0) };
            info.Children.Add(phoneText);
        }
        Grid.SetColumn(info, 1);
        row.Children.Add(info);

        Button? callButton = null;
        if (onCall is not null)
        {
            callButton = new Button
            {
                Style = (Style)FindResource("PlainButton"), ToolTip = help,
                VerticalAlignment = VerticalAlignment.Center,
                Content = new SfIcon { Symbol = "phone.fill", FontSize = 12,
                    Foreground = AppTheme.SuccessBrush },
            };
            callButton.Click += (_, _) => onCall();
            // Quien navega con lector de pantalla anuncia el botón, no un "botón" mudo.
            callButton.ToolTip = "Llamar a " + name;
            System.Windows.Automation.AutomationProperties.SetName(callButton, "Llamar a " + name);
            Grid.SetColumn(callButton, 2);
            row.Children.Add(callButton);
        }
        // Lets UpdateSelectionVisuals recolour these elements without walking the visual tree. The
        // order must match the cast in RenderAppContacts.
        row.Tag = (nameText, phoneText, callButton);
        return row;
    }

    // MARK: Detail

    private void ShowDetail()
    {
        // Lote 2.10: el título de la ventana refleja página y modo
        if (Window.GetWindow(this) is { } w) w.Title = "Contactos — MideVio" + (AppConfig.IsSandbox ? " [PRUEBAS]" : "");
        // Each selection change builds a fresh ContactDetailView for the stored contact.
        if (_selectedContact is { } contact)
        {
            Detail.Content = new ContactDetailView(contact);
            return;
        }
        var placeholder = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        placeholder.Children.Add(new SfIcon { Symbol = "person.circle", FontSize = 56,
            Foreground = AppTheme.TextTertiaryBrush });
        placeholder.Children.Add(new TextBlock { Text = "Selecciona un contacto",
            Style = (Style)FindResource("Title3"), Foreground = AppTheme.TextSecondaryBrush,
            Margin = new Thickness(0, 16, 0, 0) });
        // The background on the placeholder grid fills the whole detail area.
        Detail.Content = new Grid { Background = AppTheme.BackgroundBrush, Children = { placeholder } };
    }
}

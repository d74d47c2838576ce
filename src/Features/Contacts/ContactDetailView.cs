/*
 * Builds a scrollable WPF detail screen for one contact entirely in code. It shows a header card
 * and then, only when the contact has the data, cards for phones, email, company and notes. The
 * constructor calls the section builders in a fixed order and passes each result through Add,
 * which puts space between cards. The sections share static helpers: Card for the rounded surface,
 * IconCircle and LabelValue for icon-plus-text rows, and Res for named styles from application
 * resources. Call buttons pass a number and the full name to SIPManager.Shared.MakeCall, and the
 * email action opens a mailto: link through the shell.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using MideVio.Components;
using MideVio.Core.SIP;
using MideVio.Models;
using MideVio.Theme;

namespace MideVio.Features.Contacts;

public sealed class ContactDetailView : UserControl
{
    /// <summary>
    /// The instance section builders (HeaderSection, PhoneSection) read the contact from this
    /// field, while the static helpers get their values as parameters.
    /// </summary>
    private readonly Contact _contact;

    public ContactDetailView(Contact contact)
    {
        _contact = contact;
        Background = AppTheme.BackgroundBrush;

        var stack = new StackPanel { Margin = new Thickness(24) };
        Add(stack, HeaderSection());

        // The phone card is skipped when AllPhones is empty. The email and company cards appear
        // only when those values are non-null, and notes only when non-null and non-empty. Company
        // therefore shows twice: as the header subtitle and as its own card.
        if (contact.AllPhones.Count > 0)
            Add(stack, PhoneSection());
        if (contact.Email is { } email)
            Add(stack, InfoCard("envelope.fill", "Email", email, AppTheme.Info));
        if (contact.Company is { } company)
            Add(stack, InfoCard("building.2.fill", "Empresa", company, AppTheme.Primary));
        if (!string.IsNullOrEmpty(contact.Notes))
            Add(stack, NotesSection(contact.Notes));

        // The ScrollViewer lets many phone rows or long notes scroll vertically instead of being
        // clipped.
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = stack
        };
    }

    private static void Add(StackPanel stack, FrameworkElement child)
    {
        // Only children after the first get a 20-unit top margin, so the gap falls between cards
        // and not above the header. This replaces any Margin the child already had.
        if (stack.Children.Count > 0)
            child.Margin = new Thickness(0, 20, 0, 0);
        stack.Children.Add(child);
    }

    /// <summary>
    /// FindResource throws if the key is not found, and the cast throws if the resource is not a
    /// Style.
    /// </summary>
    private static Style Res(string key) => (Style)Application.Current.FindResource(key);

    private static Border Card(UIElement child, Thickness padding) => new()
    {
        Background = AppTheme.SurfaceBrush,
        CornerRadius = new CornerRadius(12),
        Padding = padding,
        Child = child
    };

    private FrameworkElement HeaderSection()
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(new AvatarView
        {
            NameText = _contact.FullName,
            ImageUrl = _contact.AvatarUrl,
            Size = 72,
            BackgroundColor = AppTheme.Primary
        });
        panel.Children.Add(new TextBlock
        {
            Text = _contact.FullName,
            Style = Res("Title2"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0)
        });

        if (_contact.Company is { } company)
        {
            panel.Children.Add(new TextBlock
            {
                Text = company,
                Style = Res("Subheadline"),
                Foreground = AppTheme.TextSecondaryBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 14, 0, 0)
            });
        }

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 20, 0, 0)
        };
        // The call action is added only when PrimaryPhone is non-null. The lambda captures that
        // number.
        if (_contact.PrimaryPhone is { } phone)
            actions.Children.Add(QuickAction("phone.fill", "Llamar", AppTheme.Success, () => SIPManager.Shared.MakeCall(phone, _contact.FullName)));
        if (_contact.Email is { } email)
        {
            var emailButton = QuickAction("envelope.fill", "Email", AppTheme.Info, () =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:" + Uri.EscapeDataString(email).Replace("%40", "@")) { UseShellExecute = true });
                }
                catch
                {
                    // Any exception from Process.Start produces this same message about no mail
                    // program.
                    Notices.Error("No hay ningún programa de correo configurado en este ordenador");
                }
            });
            // The left gap is added only when a call button comes before it, so a lone email
            // button stays centred with no offset.
            if (actions.Children.Count > 0)
                emailButton.Margin = new Thickness(20, 0, 0, 0);
            actions.Children.Add(emailButton);
        }
        // With neither a phone nor an email, the actions row is left out entirely, avoiding an
        // empty 20-unit gap under the name.
        if (actions.Children.Count > 0)
            panel.Children.Add(actions);

        var card = Card(panel, new Thickness(20));
        card.HorizontalAlignment = HorizontalAlignment.Stretch;
        return card;
    }

    /// <summary>
    /// Makes a 44-unit circle with a 12%-opacity tint of the colour behind a full-colour icon, with
    /// a caption below. The whole column is one button whose click runs the action.
    /// </summary>
    private static Button QuickAction(string icon, string label, Color color, Action action)
    {
        var iconPanel = new Grid { Width = 44, Height = 44 };
        iconPanel.Children.Add(new Ellipse { Fill = AppTheme.Brush(color, 0.12) });
        iconPanel.Children.Add(new SfIcon { Symbol = icon, FontSize = 18, Foreground = AppTheme.Brush(color) });

        var column = new StackPanel();
        column.Children.Add(iconPanel);
        column.Children.Add(new TextBlock
        {
            Text = label,
            Style = Res("Caption1"),
            Foreground = AppTheme.TextSecondaryBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        });

        var button = new Button { Style = Res("PlainButton"), Content = column };
        button.Click += (_, _) => action();
        return button;
    }

    private FrameworkElement PhoneSection()
    {
        var rows = new StackPanel();
        var phones = _contact.AllPhones;
        // An index loop is used so a divider goes only between rows. For example, three phones
        // give row, divider, row, divider, row: five children.
        for (var i = 0; i < phones.Count; i++)
        {
            var (label, number) = phones[i];
            // The columns are an auto-sized icon, a star column where the label and number fill
            // the remaining width, and an auto-sized call button at the right edge.
            var row = new Grid { Margin = new Thickness(12) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            row.Children.Add(IconCircle("phone.fill", AppTheme.Success));
            var labelValue = LabelValue(label, number);
            Grid.SetColumn(labelValue, 1);
            row.Children.Add(labelValue);

            var callButton = new Button
            {
                Style = Res("PlainButton"),
                ToolTip = "Llamar a " + number,
                VerticalAlignment = VerticalAlignment.Center,
                Content = new SfIcon { Symbol = "phone.arrow.up.right", FontSize = 14, Foreground = AppTheme.SuccessBrush }
            };
            // Each iteration deconstructs into fresh locals, so every button's lambda calls its
            // own row's number.
            callButton.Click += (_, _) => SIPManager.Shared.MakeCall(number, _contact.FullName);
            Grid.SetColumn(callButton, 2);
            row.Children.Add(callButton);

            rows.Children.Add(row);
            if (i < phones.Count - 1)
            {
                // The 62-unit indent is the 12-unit row margin plus the 36-unit circle plus its
                // 14-unit right margin. This lines the divider up with the text column.
                rows.Children.Add(new Border
                {
                    Style = Res("Divider"),
                    Margin = new Thickness(62, 0, 0, 0)
                });
            }
        }
        // The padding is zero because each row carries its own 12-unit margin, which lets dividers
        // run to the card's right edge.
        return Card(rows, new Thickness(0));
    }

    /// <summary>
    /// Builds a single icon-and-text row in its own card, used for email and company, with no
    /// action attached.
    /// </summary>
    private static FrameworkElement InfoCard(string icon, string label, string value, Color color)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(IconCircle(icon, color));
        var labelValue = LabelValue(label, value);
        Grid.SetColumn(labelValue, 1);
        row.Children.Add(labelValue);
        return Card(row, new Thickness(12));
    }

    /// <summary>
    /// Is a smaller, non-clickable version of the QuickAction circle at 36 units. The 14-unit right
    /// margin separates it from the text and feeds into the divider indent.
    /// </summary>
    private static Grid IconCircle(string icon, Color color)
    {
        var circle = new Grid { Width = 36, Height = 36, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        circle.Children.Add(new Ellipse { Fill = AppTheme.Brush(color, 0.12) });
        circle.Children.Add(new SfIcon { Symbol = icon, FontSize = 14, Foreground = AppTheme.Brush(color) });
        return circle;
    }

    /// <summary>
    /// Stacks a secondary-coloured caption above the value, centred vertically against the icon.
    /// </summary>
    private static StackPanel LabelValue(string label, string value) => new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new TextBlock
            {
                Text = label,
                Style = Res("Caption1"),
                Foreground = AppTheme.TextSecondaryBrush
            },
            new TextBlock
            {
                Text = value,
                Style = Res("BodyMedium"),
                Margin = new Thickness(0, 2, 0, 0)
            }
        }
    };

    private static FrameworkElement NotesSection(string notes)
    {
        var panel = new StackPanel();
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(new SfIcon { Symbol = "note.text", Foreground = AppTheme.TextTertiaryBrush, Margin = new Thickness(0, 0, 8, 0) });
        header.Children.Add(new TextBlock { Text = "Notas", Style = Res("Footnote"), FontWeight = FontWeights.SemiBold, Foreground = AppTheme.TextSecondaryBrush });
        panel.Children.Add(header);
        // Wrapping with no trimming shows the full note, letting the card grow taller while the
        // outer ScrollViewer handles the overflow.
        panel.Children.Add(new TextBlock
        {
            Text = notes,
            Style = Res("Body"),
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.None,
            Margin = new Thickness(0, 8, 0, 0)
        });
        return Card(panel, new Thickness(12));
    }
}

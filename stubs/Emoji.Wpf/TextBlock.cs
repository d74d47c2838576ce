// Stand-in for Emoji.Wpf's TextBlock: shows its text as a plain WPF TextBlock does; emoji glyphs
// render in the system font's monochrome form.
namespace Emoji.Wpf;

public class TextBlock : System.Windows.Controls.TextBlock
{
}

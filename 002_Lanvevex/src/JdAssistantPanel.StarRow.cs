/*
 * Deconstruct lets a StarRow be split, as in var (item, text) = row.
 */
namespace Lanvevex;

public sealed partial class JdAssistantPanel : System.Windows.Controls.Border
{
    private sealed partial record StarRow
    {
        public void Deconstruct(out JdStarItem Item, out string Text)
        {
            Item = this.Item;
            Text = this.Text;
        }
    }
}

using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace BtMinersInTray
{
    /// <summary>
    /// Makes this separator offered by the designer for StatusStrip items.
    /// </summary>
    [ToolStripItemDesignerAvailability(ToolStripItemDesignerAvailability.StatusStrip)]
    public class SeparatorItem : ToolStripSeparator
    {

        public SeparatorItem ()
        {
        }

    }
}

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RendaRix
{
    /// <summary>
    /// Denotes the mode in which the grid should be displayed.
    /// </summary>
    public enum ImageBoxGridDisplayMode
    {
        /// <summary>
        /// No grid, a grid over the whole client area, or a grid limited to the image.
        /// </summary>
        None,
        Client,
        Image
    }

    /// <summary>
    /// Relative sizes of the grid cells.
    /// </summary>
    public enum ImageBoxGridScale
    {
        Small,
        Medium,
        Large
    }
}

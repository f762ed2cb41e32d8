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

    /// <summary>
    /// Shows an image scaled by Zoom percent with the chosen interpolation; the mouse wheel
    /// changes the zoom by ZoomIncrement and the scroll bars follow the scaled size.
    /// </summary>
    public class ImageBox : ScrollableControl
    {
        private Image _image;
        private int _zoom = 100;

        public ImageBox()
        {
            AutoScroll = true;
            DoubleBuffered = true;
        }

        public Image Image
        {
            get { return _image; }
            set { _image = value; UpdateScrollSize(); }
        }

        public InterpolationMode InterpolationMode { get; set; } = InterpolationMode.NearestNeighbor;

        public int Zoom
        {
            get { return _zoom; }
            set { _zoom = value < 1 ? 1 : value; UpdateScrollSize(); }
        }

        public int ZoomIncrement { get; set; } = 20;

        private void UpdateScrollSize()
        {
            AutoScrollMinSize = _image == null ? Size.Empty : new Size(_image.Width * _zoom / 100, _image.Height * _zoom / 100);
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            Zoom += e.Delta > 0 ? ZoomIncrement : -ZoomIncrement;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_image == null)
                return;
            e.Graphics.InterpolationMode = InterpolationMode;
            e.Graphics.DrawImage(_image, new Rectangle(AutoScrollPosition, AutoScrollMinSize));
        }
    }
}

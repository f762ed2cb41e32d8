using System.Windows;

// ReSharper disable once CheckNamespace

namespace ASCOM.LANVENO.Kepler.LanvenoServer
{
    /// <summary>
    /// Implements a bool to <see cref="Visibility"/> <see langword="converter"/>.
    /// </summary>
    public sealed class BooleanToVisibilityConverter : BooleanConverter<Visibility>
    {
        /// <summary>
        /// False maps to Collapsed, so the element takes no layout space, unlike Hidden.
        /// </summary>
        public BooleanToVisibilityConverter() : base(Visibility.Visible, Visibility.Collapsed)
        {
        }
    }
}

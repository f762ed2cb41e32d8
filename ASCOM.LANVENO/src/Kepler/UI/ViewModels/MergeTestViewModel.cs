using System;

namespace ASCOM.LANVENO.Kepler.UI.ViewModels
{
    /// <summary>
    /// Represents view model for MergeTestTab
    /// </summary>
    public class MergeTestViewModel : TabViewModelBase
    {
        /// <inheritdoc />
        [Obsolete("Design time only")]
        public MergeTestViewModel() : base(null, null)
        {
        }

        /// <summary>
        /// Creates an instance
        /// </summary>
        /// <param name="currentCamera">active camera</param>
        /// <param name="parentModel">parent ViewModel</param>
        public MergeTestViewModel(Camera currentCamera, LanvenoProCameraViewModel parentModel) : base(
            currentCamera, parentModel)
        {
        }

        /// <inheritdoc />
        public override void UpdateFromCamera()
        {
        }

        /// <inheritdoc />
        public override void UpdateToCamera()
        {
        }
    }
}

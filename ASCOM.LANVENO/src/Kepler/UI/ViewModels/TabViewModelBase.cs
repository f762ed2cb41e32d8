using System;
using System.Runtime.CompilerServices;
using LANVENO.Server.Contracts;

namespace ASCOM.LANVENO.Kepler.UI.ViewModels
{
    /// <summary>
    /// Represents base class for View Model for each tab
    /// </summary>
    public abstract class TabViewModelBase : ViewModelBase
    {
        /// <summary>
        /// Initializes parent and camera properties
        /// </summary>
        /// <param name="currentCamera">current camera</param>
        /// <param name="parentModel">parent ViewModel</param>
        protected TabViewModelBase(Camera currentCamera, LanvenoProCameraViewModel parentModel)
        {
            // The design-time constructor passes null for both arguments, so members must tolerate
            // a null camera and parent.
            CurrentCamera = currentCamera;
            ParentModel = parentModel;
        }

        /// <summary>
        /// Gets or sets current camera
        /// </summary>
        protected Camera CurrentCamera { get; }

        /// <summary>
        /// Gets a parent view model form which called current one
        /// </summary>
        public LanvenoProCameraViewModel ParentModel { get; }

        /// <summary>
        /// Refreshes UI from camera
        /// </summary>
        public abstract void UpdateFromCamera();

        /// <summary>
        /// Saves UI state to camera
        /// </summary>
        public abstract void UpdateToCamera();

        /// <summary>
        /// Logs a message to file
        /// </summary>
        /// <param name="message">message to log</param>
        /// <param name="funcName">Name of the method calling this method</param>
        protected void LogMessage(string message, [CallerMemberName] string funcName = "")
        {
            // With no camera the message is dropped silently rather than throwing.
            CurrentCamera?.LogMessage(message, funcName);
        }

        /// <summary>
        /// Logs an error to a file
        /// </summary>
        /// <param name="ex">exception to log</param>
        /// <param name="funcName">Name of the method calling this method</param>
        protected void LogError(Exception ex, [CallerMemberName] string funcName = "")
        {
            // With no camera the error is dropped silently.
            CurrentCamera?.LogError(ex, funcName);
        }

        /// <summary>
        /// Logs an error to a file
        /// </summary>
        /// <param name="message">message to log</param>
        /// <param name="ex">exception to log</param>
        /// <param name="funcName">Name of the method calling this method</param>
        protected void LogError(string message, Exception ex, [CallerMemberName] string funcName = "")
        {
            // With no camera the error is dropped silently.
            CurrentCamera?.LogError(message, ex, funcName);
        }
    }
}

/*
 * Base for the Kepler camera dialog tabs. It holds the camera and the parent view model, forwards
 * logging to the camera and sends setting changes through the parent. Subclasses implement
 * UpdateFromCamera and UpdateToCamera to copy values in each direction.
 */
using System;
using ASCOM.LANVENO.Camera.LocalServer.Kepler;
using LANVENO.Server.Contracts;

namespace ASCOM.LANVENO.Kepler.UI.ViewModels;

public abstract class TabViewModelBase : ViewModelBase
{
	protected KeplerCamera CurrentCamera { get; }

	public LanvenoProCameraViewModel ParentModel { get; }

	protected TabViewModelBase(KeplerCamera currentCamera, LanvenoProCameraViewModel parentModel)
	{
		CurrentCamera = currentCamera;
		ParentModel = parentModel;
	}

	/// <summary>
	/// CallerMemberName fills funcName with the calling member; with no camera, nothing is logged.
	/// </summary>
	protected void LogMessage(
		string message,
		[System.Runtime.CompilerServices.CallerMemberName]
		string funcName = "")
	{
		CurrentCamera?.LogMessage(message, funcName);
	}

	protected void LogError(Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string funcName = "")
	{
		CurrentCamera?.LogError(ex, funcName);
	}


	protected void LogError(
		string message,
		Exception ex,
		[System.Runtime.CompilerServices.CallerMemberName]
		string funcName = "")
	{
		CurrentCamera?.LogError(message, ex, funcName);
	}

	protected bool PushDialogChangeToCamera(Action action)
	{
		// With no camera, as in the design-time constructors, the change is dropped and the method
		// returns false.
		if (CurrentCamera == null || action == null) return false;

		if (ParentModel != null)
		{
			return ParentModel.PushDialogChangeToCamera(action);
		}
		// With no parent, the action runs at once on the calling thread.
		action();
		return true;
	}

	public abstract void UpdateFromCamera();
	public abstract void UpdateToCamera();
}

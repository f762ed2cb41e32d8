/*
 * View model for a Cobalt camera dialog: it hands the window and camera to the shared base class,
 * runs UpdateFromCamera once during construction, and exposes a bindable save-folder path. The OK
 * and Cancel handlers are empty.
 */
using System;
using System.Windows;
using ASCOM.LANVENO.Camera.LocalServer.Cobalt;
using ASCOM.LANVENO.Kepler.UI;
using ElvoLor;

namespace ASCOM.LANVENO.Cobalt.UI;

class LanvenoCobaltCameraViewModel : LanvenoCameraViewModelBase<CobaltCamera>
{
	private string _fileSaveFolder;


	public string FileSaveFolder
	{
		get { return _fileSaveFolder; }
		set { SetProperty(ref _fileSaveFolder, value); }
	}


	public LanvenoCobaltCameraViewModel(Window view, CobaltCamera currentCamera) : base(view, currentCamera)
	{
		try
		{
			// Any exception escaping Prelude.Try is logged, so construction still completes.
			Prelude.Try(UpdateFromCamera, ".ctor", "");
		}
		catch(Exception ex) { LogError(ex); }
	}


	protected override void OnOkCommand()
	{
	}

	protected override void OnCancelCommand()
	{
	}

	/// <summary>
	/// A name match, so a device named "Cobalt Pro" counts.
	/// </summary>
	protected bool IsSimilarCamera(in FPRODEVICEINFO deviceInfo)
	{
		// Lowercasing makes "cobalt" match in any case.
		return deviceInfo.cFriendlyName.ToLower().Contains("cobalt");
	}

	/// <summary>
	/// Only logs.
	/// </summary>
	public override void Dispose()
	{
		LogMessage("Disposing...");
	}
}

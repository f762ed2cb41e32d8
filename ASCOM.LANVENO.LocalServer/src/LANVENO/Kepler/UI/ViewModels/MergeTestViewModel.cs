/*
 * Tab view model with no settings of its own: both sync methods are empty, so it only passes the
 * camera and parent to the base.
 */
using System;
using ASCOM.LANVENO.Camera.LocalServer.Kepler;
using LANVENO.Server.Contracts;

namespace ASCOM.LANVENO.Kepler.UI.ViewModels;

public class MergeTestViewModel : TabViewModelBase
{
	public MergeTestViewModel(KeplerCamera currentCamera, LanvenoProCameraViewModel parentModel) : base(currentCamera,
		parentModel)
	{
	}

	[Obsolete("Design time only")]
	public MergeTestViewModel() : base(null, null)
	{
	}

	public override void UpdateFromCamera()
	{
	}

	public override void UpdateToCamera()
	{
	}
}

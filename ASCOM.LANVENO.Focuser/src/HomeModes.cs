namespace ASCOM.LANVENO
{
	/// <summary>
	/// What the focuser does on connect (profile value HomeMode). Every mode but NoHoming first drives
	/// it home to 0; mode 1 stays there and any mode above MemorizedPosition moves out to HomeTo.
	/// </summary>
	public enum HomeModes
	{
		NoHoming = 0,
		FullExtentHalf = 2,
		MemorizedPosition = 3
	}
}

/*
 * Declares enumerations for activity kind, workout duration mode, distance units, orientation
 * locking and timer state.
 */
namespace WelvoTor.CrewNerd.Common
{
	public enum ActivityType
	{
		Row,
		Kayak,
		Canoe,
		DragonBoat,
		/// <summary>
		/// Implicit values follow position, so NotSet is 4.
		/// </summary>
		NotSet,
		Indoor,
		ErgIndoor,
		Android,
	}

	public enum DurationType
	{
		JustGo,
		Distance,
		Time,
		Strokes,
	}

	public enum Units
	{
		Meters,
		Kilometers,
		Miles,
		NauticalMiles,
	}

	public enum LockOrientation
	{
		Never = 0,
		TimerActive = 1,
		Portrait = 2,
		Landscape = 3,
		ReverseLandscape = 4,
	}

	public enum TimerState
    {
        Running,
        Paused,
        Stopped,
    }
}

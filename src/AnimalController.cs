using System.ComponentModel;
using UnityEngine;

namespace PackBeasts;

public enum HandleSpot
{
	Back,
	Shoulders,
	Head
}

public enum RiderPose
{
	/// <summary>
	/// Auto is listed first, so an unset or default RiderPose is Auto.
	/// </summary>
	Auto,
	Lox,
	Moose,
	Asksvin
}

/// <summary>Where the speedometer is drawn on screen.</summary>
public enum SpeedometerPlace
{
	/// <summary>
	/// Each Description holds the readable label, so renaming a member leaves its shown text
	/// unchanged.
	/// </summary>
	[Description("Bottom centre")]
	BottomCentre,
	[Description("Top centre")]
	TopCentre,
	[Description("Bottom left")]
	BottomLeft
}

/// <summary>How the speedometer reads its speed.</summary>
public enum SpeedometerUnits
{
	/// <summary>
	/// The Description text, not the member name, gives the unit label.
	/// </summary>
	[Description("km/h")]
	KmPerHour,
	[Description("m/s")]
	MetresPerSecond,
	[Description("km/h and m/s")]
	Both
}

internal enum DollPart
{
	Root,
	Spine,
	Neck,
	Head,
	Limb
}

/// <summary>A bone in the rider, with where it points on the way in.</summary>
internal struct FoldBone
{
	internal int Index;
	internal int Parent;
	internal bool Root;
	internal Quaternion Pose;
	internal Vector3 Axis;
	internal Vector3 Aim;
}

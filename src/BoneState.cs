namespace PackBeasts
{
	/// <summary>One bone as it was before posing, so it can be put back exactly.</summary>
	internal struct BoneState
	{
		internal UnityEngine.Quaternion Before;
		internal UnityEngine.Quaternion Written;
		/// <summary>
		/// Wrote marks whether Written was set; in a default BoneState it is false.
		/// </summary>
		internal bool Wrote;
	}
}

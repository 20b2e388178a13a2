/*
 * Two data holders for ragdolls: DollRig describes a skeleton as parallel per-bone arrays with
 * axes, and DollBody describes one physics body built on a bone.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PackBeasts
{
  internal sealed class DollRig
  {
    /// <summary>
    /// Arrays share one index per bone, and Count follows Names.
    /// </summary>
    internal string[] Names;
    internal int[] Parent;
    internal Vector3[] Pos;
    internal bool[] Skinned;
    internal int[] Human;
    internal float Height;
    internal float Radius;
    internal int Count { get { return Names == null ? 0 : Names.Length; } }
    internal int Tie = -1;
    internal Vector3 Right = Vector3.right;
    internal Vector3 Up = Vector3.up;
    internal Vector3 Forward = Vector3.forward;
  }

  internal sealed class DollBody
  {
    /// <summary>
    /// Parent and Branch start at -1 until set.
    /// </summary>
    internal int Bone;
    internal int Parent = -1;
    internal int Branch = -1;
    internal DollPart Part;
    internal int Seg;
    internal int Node;
    internal float Priority;
    internal Vector3 From;
    internal Vector3 To;
    internal float Radius;
    internal float Mass;
    internal float Twist;
    internal float Swing1;
    internal float Swing2;
    internal string Name;
  }
}

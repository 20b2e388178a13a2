/*
 * Folds the wing bones of a flying creature toward a computed fold pose while it dives, blended by
 * a smoothed weight. On the first Wake, Setup builds a Skel from the creature's prefab (or from
 * the live body when no prefab is found), lets WingMath find and orient the wings and compute fold
 * bones, then matches those to the live transforms. LateUpdate turns nose-down pitch into a target
 * weight, and Apply writes each bone's localRotation through WingMath.Frame, using per-bone arrays
 * that share one index. OnDisable hands each bone back through WingMath.Restore. WingPlan
 * describes one wing found on a Skel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PackBeasts;

// Fold wings in a dive.
internal sealed class WingFolder : MonoBehaviour
{
  internal const float SmoothTime = 0.12f;

  private Character m_char;
  private bool m_ready;
  /// <summary>
  /// Stays "?" until Setup reads the prefab name, and is used only in log texts.
  /// </summary>
  private string m_kind = "?";
  private Transform[] m_bones;
  private bool[] m_root;
  private Quaternion[] m_pose;
  /// <summary>
  /// Index of the parent fold bone in these same arrays, or negative when the parent is not a fold
  /// bone; Apply then uses the parent Transform's rotation.
  /// </summary>
  private int[] m_parent;
  private Vector3[] m_axis;
  private BoneState[] m_state;
  /// <summary>
  /// Per-bone outputs of WingMath.Frame for the current frame, which children read back through
  /// m_parent.
  /// </summary>
  private Quaternion[] m_anim;
  private Quaternion[] m_fold;
  private Quaternion[] m_now;
  private float m_weight;
  private float m_foldStart;
  private bool m_folding;
  private bool m_peakTold;
  private float m_peak;
  private int m_heldStill;
  /// <summary>
  /// Marks bones already counted in m_heldStill, so each bone counts at most once per fold.
  /// </summary>
  private bool[] m_still;

  internal void Wake()
  {
    if (!m_ready)
      Setup();
    // A creature with no usable wing bones stays disabled, so later Wake calls only check these
    // fields.
    if (m_bones != null && m_bones.Length != 0 && !enabled)
      enabled = true;
  }

  private void Awake()
  {
    // Starts off, and only Wake turns it on.
    enabled = false;
  }

  private void Setup()
  {
    // Set before the try, so a setup that throws or finds no wings is never run again.
    m_ready = true;
    try
    {
      m_char = GetComponent<Character>();
      if (m_char == null)
        return;
      m_kind = Utils.GetPrefabName(m_char.gameObject);
      // With no ZNetScene or no matching prefab, the live transform is read instead, so the rest
      // pose is whatever pose it has at this moment.
      GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(m_kind) : null;
      bool hasPrefab = prefab != null;
      List<Transform> parts;
      Skel skel = Skel.From(hasPrefab ? prefab.transform : transform, out parts);
      BaseAI ai = m_char.GetBaseAI();
      bool flies = m_char.m_flying || (ai != null && ai.m_randomFly);
      string why;
      List<WingPlan> wings = WingMath.FindWings(skel, flies, out why);
      if (wings.Count == 0)
      {
        WingFold.TellKind(m_kind, "found no wings on the " + m_kind + " (" + why + "), so it flaps through a dive as in the game.");
        return;
      }

      Transform[] found = new Transform[skel.Count];
      for (int i = 0; i < skel.Count; i++)
        found[i] = hasPrefab ? transform.Find(Skel.PathOf(parts[i], prefab.transform)) : parts[i];

      // Turns world offsets into the creature's own frame, the same frame Skel.From used for Pos,
      // so live and prefab positions can be compared.
      Quaternion back = WingMath.Inv(transform.rotation);
      Func<int, Vector3> posOf = index =>
        found[index] != null ? back * (found[index].position - transform.position) : skel.Pos[index];
      WingMath.Orient(skel, wings, WingMath.Facing(skel, posOf), posOf);
      List<FoldBone> folds = WingMath.FoldPose(skel, wings);

      List<Transform> bones = new List<Transform>();
      List<bool> roots = new List<bool>();
      List<Quaternion> poses = new List<Quaternion>();
      List<int> parents = new List<int>();
      List<Vector3> axes = new List<Vector3>();
      List<string> missing = new List<string>();
      foreach (FoldBone fold in folds)
      {
        Transform bone = found[fold.Index];
        // A bone without a parent is refused, because Apply reads bone.parent.rotation for bones
        // whose parent is not a fold bone.
        if (bone == null || bone.parent == null)
        {
          missing.Add(skel.Names[fold.Index]);
        }
        else
        {
          bones.Add(bone);
          roots.Add(fold.Root);
          poses.Add(fold.Pose);
          parents.Add(fold.Parent);
          axes.Add(fold.Axis);
        }
      }
      // All or nothing: if any fold bone is missing, no bone is turned at all.
      if (missing.Count > 0)
      {
        WingFold.TellKind(m_kind, "the " + m_kind + "'s wing bones " + string.Join(", ", missing.ToArray()) + " are missing on this one, so it flaps through a dive as in the game.");
        return;
      }

      m_bones = bones.ToArray();
      m_root = roots.ToArray();
      m_pose = poses.ToArray();
      m_parent = parents.ToArray();
      m_axis = axes.ToArray();
      m_state = new BoneState[m_bones.Length];
      m_anim = new Quaternion[m_bones.Length];
      m_fold = new Quaternion[m_bones.Length];
      m_now = new Quaternion[m_bones.Length];
      m_still = new bool[m_bones.Length];
      WingFold.TellKind(m_kind, WingMath.Describe(skel, wings, m_kind) + (hasPrefab ? "" : " (folded from the pose it had when it first dived: no prefab found)") + "; " + m_bones.Length.ToString() + " bones turned.");
    }
    catch (Exception ex)
    {
      // Leaving m_bones null keeps Wake from ever enabling the component.
      m_bones = null;
      WingFold.Failed(ex);
    }
  }

  private void LateUpdate()
  {
    if (m_bones == null || m_char == null)
    {
      enabled = false;
      return;
    }
    try
    {
      float dt = Time.deltaTime;
      float pitch = 0f;
      // The target is non-zero only when the feature is on, Riding.TiltOf yields a pitch and the
      // creature is flying; otherwise pitch stays 0 for the log.
      float target = WingFold.Enabled && Riding.TiltOf(m_char, out pitch) && m_char.IsFlying()
        ? WingMath.Weight(pitch, WingFold.DiveTiltNow) * WingFold.Strength01
        : 0f;
      m_weight = WingMath.Smooth(m_weight, target, dt, SmoothTime);
      // Stops only once both the smoothed weight and the target have reached zero, so the wings
      // ease back out before disabling triggers OnDisable's restore.
      if (m_weight <= 0f && target <= 0f)
      {
        Spread(pitch);
        enabled = false;
        return;
      }
      // First frame of a new fold: the per-fold log counters and still-bone marks are reset.
      if (!m_folding)
      {
        m_folding = true;
        m_peakTold = false;
        m_peak = 0f;
        m_heldStill = 0;
        Array.Clear(m_still, 0, m_still.Length);
        m_foldStart = Time.time;
      }
      Apply(m_weight);
      if (m_weight > m_peak)
        m_peak = m_weight;
      // Logs once per fold when the weight settles near a real target, e.g. target 0.8 and weight
      // 0.79 differ by 0.01 < 0.02; at most six such lines in total through the static
      // WingFold.FoldLogs.
      if (!m_peakTold && target >= 0.05f && Mathf.Abs(m_weight - target) < 0.02f)
      {
        m_peakTold = true;
        if (WingFold.FoldLogs < 6)
        {
          WingFold.FoldLogs++;
          PackBeastsPlugin.Log.LogInfo("Fold wings in a dive: the " + m_kind + " dives " + pitch.ToString("0") + " degrees nose down (Dive tilt " + WingFold.DiveTiltNow.ToString("0") + "): its wings are folded " + (m_weight * 100f).ToString("0") + "% (weight " + m_weight.ToString("0.00") + ", Wing fold " + (WingFold.Strength01 * 100f).ToString("0") + "%), " + (Time.time - m_foldStart).ToString("0.00") + " s after it started folding.");
        }
      }
    }
    catch (Exception ex)
    {
      WingFold.Failed(ex);
      // Disabling before clearing m_bones lets OnDisable still restore the bones.
      enabled = false;
      m_bones = null;
    }
  }

  private void Spread(float pitch)
  {
    // Only the change from folding to spread is reported, at most three times in total.
    if (!m_folding)
      return;
    m_folding = false;
    if (WingFold.SpreadLogs >= 3)
      return;
    WingFold.SpreadLogs++;
    PackBeastsPlugin.Log.LogInfo("Fold wings in a dive: the " + m_kind + "'s wings are spread again " + (Time.time - m_foldStart).ToString("0.0") + " s after it started folding (folded " + (m_peak * 100f).ToString("0") + "% at most; now tipped " + pitch.ToString("0") + " degrees" + (m_char != null && !m_char.IsFlying() ? ", on the ground" : "") + (m_heldStill > 0 ? "; " + m_heldStill.ToString() + " of its wing bones aren't moved by its animation and were put back" : "") + ").");
  }

  private void Apply(float w)
  {
    Quaternion body = m_char.transform.rotation;
    for (int i = 0; i < m_bones.Length; i++)
    {
      Transform bone = m_bones[i];
      if (bone == null)
        continue;
      int parent = m_parent[i];
      Quaternion parentAnim, parentFold, parentNow;
      // Parent values come from this frame only when the parent's index is lower than i; otherwise
      // they are left from the previous frame.
      if (parent >= 0)
      {
        parentAnim = m_anim[parent];
        parentFold = m_fold[parent];
        parentNow = m_now[parent];
      }
      else
      {
        Quaternion above = bone.parent.rotation;
        parentNow = above;
        parentFold = above;
        parentAnim = above;
      }
      bool heldStill;
      bone.localRotation = WingMath.Frame(bone.localRotation, ref m_state[i], out heldStill, m_root[i], m_pose[i], m_axis[i], parentAnim, parentFold, parentNow, body, w, out m_anim[i], out m_fold[i], out m_now[i]);
      if (heldStill && !m_still[i])
      {
        m_still[i] = true;
        m_heldStill++;
      }
    }
  }

  private void OnDisable()
  {
    if (m_bones == null || m_state == null)
      return;
    for (int i = 0; i < m_bones.Length; i++)
    {
      Transform bone = m_bones[i];
      if (bone == null)
      {
        // A destroyed bone cannot be restored, so its state is only marked as not written.
        m_state[i].Wrote = false;
      }
      else
      {
        Quaternion current = bone.localRotation;
        Quaternion restored = WingMath.Restore(current, ref m_state[i]);
        // Writes back only when Restore changes the rotation.
        if (!WingMath.Untouched(restored, current))
          bone.localRotation = restored;
      }
    }
    // Resetting makes the next fold start smoothing from zero.
    m_weight = 0f;
    m_folding = false;
  }
}

/// <summary>
/// Flat bone table: every list is indexed by the order in which Add was called.
/// </summary>
internal sealed class Skel
{
  internal readonly List<string> Names = new List<string>();
  internal readonly List<int> Parent = new List<int>();
  internal readonly List<bool> Skinned = new List<bool>();
  internal readonly List<Vector3> Pos = new List<Vector3>();
  internal readonly List<Quaternion> Local = new List<Quaternion>();
  /// <summary>
  /// Children and Body are filled only by Done, so they are null before it runs.
  /// </summary>
  internal List<int>[] Children;
  internal Quaternion[] Body;

  internal int Add(string name, int parent, bool skinned, Vector3 pos, Quaternion local)
  {
    Names.Add(name ?? "");
    Parent.Add(parent);
    Skinned.Add(skinned);
    Pos.Add(pos);
    Local.Add(local);
    return Names.Count - 1;
  }

  internal int Count => Names.Count;

  internal void Done()
  {
    int count = Names.Count;
    Children = new List<int>[count];
    for (int i = 0; i < count; i++)
      Children[i] = new List<int>();
    for (int i = 0; i < count; i++)
    {
      // Parents that are out of range or point to the bone itself are not linked as children.
      if (Parent[i] >= 0 && Parent[i] < count && Parent[i] != i)
        Children[Parent[i]].Add(i);
    }
    Body = new Quaternion[count];
    bool[] done = new bool[count];
    for (int i = 0; i < count; i++)
      BodyOf(i, done, 0);
  }

  /// <summary>
  /// Memoized rotation relative to the root: for bone 2 under 1 under 0, Body[2] =
  /// Local0·Local1·Local2; the depth cap of 256 ends a parent cycle with identity.
  /// </summary>
  private Quaternion BodyOf(int i, bool[] done, int depth)
  {
    if (done[i])
      return Body[i];
    int parent = Parent[i];
    Quaternion above = parent >= 0 && parent != i && depth < 256 ? BodyOf(parent, done, depth + 1) : Quaternion.identity;
    Body[i] = WingMath.Norm(above * Local[i]);
    done[i] = true;
    return Body[i];
  }

  internal static Skel From(Transform root, out List<Transform> parts)
  {
    Skel skel = new Skel();
    parts = new List<Transform>();
    HashSet<Transform> skinned = new HashSet<Transform>();
    // Inactive renderers count too, so bones of hidden meshes are still marked as skinned.
    foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
    {
      if (renderer == null || renderer.bones == null)
        continue;
      foreach (Transform bone in renderer.bones)
      {
        if (bone != null)
          skinned.Add(bone);
      }
    }
    Dictionary<Transform, int> indexOf = new Dictionary<Transform, int>();
    Quaternion back = WingMath.Inv(root.rotation);
    // Parents are listed before their children, so each parent's index is already known; the
    // root's direct children get -1 because the root itself is skipped.
    foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
    {
      if (t == root)
        continue;
      int parent;
      int index = t.parent != null && indexOf.TryGetValue(t.parent, out parent) ? parent : -1;
      indexOf[t] = skel.Add(t.name, index, skinned.Contains(t), back * (t.position - root.position), t.localRotation);
      parts.Add(t);
    }
    skel.Done();
    return skel;
  }

  /// <summary>
  /// Joins names from just below root down to t with "/", the form Transform.Find takes; t equal to
  /// root gives an empty path.
  /// </summary>
  internal static string PathOf(Transform t, Transform root)
  {
    List<string> names = new List<string>();
    for (Transform at = t; at != null && at != root; at = at.parent)
      names.Add(at.name);
    names.Reverse();
    return string.Join("/", names.ToArray());
  }
}

/// <summary>
/// One wing found on a Skel; its ints are Skel indices, with -1 meaning none.
/// </summary>
internal sealed class WingPlan
{
  internal int Side;
  internal int Root;
  internal float Length;
  internal int Facing = 1;
  internal int Shoulder = -1;
  internal int Mid = -1;
  internal readonly List<int> Tips = new List<int>();
  internal readonly List<int> Spars = new List<int>();
  internal string How = "";

  /// <summary>
  /// 3 with a mid bone and tips, 2 with a mid bone alone, 1 with no mid bone.
  /// </summary>
  internal int Chain
  {
    get
    {
      if (Mid >= 0)
        return Tips.Count != 0 ? 3 : 2;
      return 1;
    }
  }
}

using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace PackBeasts
{
  // Which bones a doll will swing, and how.
  //
  //   root     the last common ancestor of the skinned region, its body
  //            starting where the hips' main branches meet
  //   head     from the model's own humanoid map when there is one,
  //            otherwise from the name; below the hips or it is not there
  //   spine    the centreline between, split where it runs long
  //   neck     where the tie bone sits on the centreline, if there is room
  //   limbs    the branches off the centreline, by how far they reach
  //
  // Dangly bones -- jaws, ears, horns, saddles, weapons, helpers -- are
  // left out by name.
  internal static class DollPlan
  {
    internal const int Most = 16;

    internal const int HHips = 0;
    internal const int HLUpLeg = 1, HRUpLeg = 2, HLLeg = 3, HRLeg = 4;
    internal const int HSpine = 7, HChest = 8, HNeck = 9, HHead = 10;
    internal const int HLArm = 13, HRArm = 14, HLForeArm = 15, HRForeArm = 16;
    internal const int HUpperChest = 54;

    internal const float NeighbourRatio = 3f;

    internal static readonly int[] HumanParts = {
      HHips, HLUpLeg, HRUpLeg, HLLeg, HRLeg,
      HSpine, HChest, HUpperChest, HNeck, HHead,
      HLArm, HRArm, HLForeArm, HRForeArm
    };

    // Sizes are fractions of the model's own size, so the same rule
    // decides a small beast and a large one.
    const float SigBranch = 0.12f;
    const float SpineStep = 0.3f;
    const float LimbStep = 0.25f;
    const float MinGap = 0.08f;

    // A spring that grows with mass and length, and a damper just under
    // critical for it.
    internal static void LimitSpring(float mass, float length,
      out float spring, out float damper)
    {
      mass = Mathf.Max(0.05f, mass);
      length = Mathf.Max(0.1f, length);
      spring = Mathf.Max(5f, 100f * mass * length);

      // Inertia of a rod turning about its end, from its half length,
      // plus a little so a short one is never zero.
      float inertia = mass * (length * 0.5f) * (length * 0.5f) + mass * 0.004f;
      damper = 2f * Mathf.Sqrt(spring * inertia) * 0.9f;
    }

    internal static List<DollBody> Pick(DollRig rig, int most, out string note)
    {
      note = null;
      var plan = new List<DollBody>();
      int n = rig.Count;
      if (n == 0)
      {
        note = "no skeleton";
        return plan;
      }
      // The budget is held to 1..64 whatever the caller asks; the root alone always fits.
      most = Mathf.Clamp(most, 1, 64);

      // Children first.
      var kids = new List<int>[n];
      for (int i = 0; i < n; i++) kids[i] = new List<int>();
      for (int b = 0; b < n; b++)
      {
        int p = rig.Parent[b];
        if (p >= 0 && p < n && p != b) kids[p].Add(b);
      }
      var order = new List<int>(n);                  // parent always precedes child
      var depth = new int[n];
      var seen = new bool[n];
      var stack = new Stack<int>();
      for (int i = 0; i < n; i++)
      {
        int top = rig.Parent[i];
        // A bone whose parent is out of range or itself is treated as a root of its own tree, so a
        // broken parent index never loses a bone from the order.
        if (top < 0 || top >= n || top == i)
        {
          stack.Push(i);
          while (stack.Count > 0)
          {
            int b = stack.Pop();
            // A bone reached twice, from a bad parent table, is listed once; the first depth set
            // for it stands.
            if (seen[b]) continue;
            seen[b] = true;
            order.Add(b);
            // Children are pushed in reverse so they pop in their listed order.
            for (int c = kids[b].Count - 1; c >= 0; c--)
            {
              int x = kids[b][c];
              depth[x] = depth[b] + 1;
              stack.Push(x);
            }
          }
        }
      }

      // Which bones a skin can reach is computed from the inside out
      // rather than asked of each bone: asking is a walk to the root,
      // and a rig hundreds deep at a few thousand bones is millions of
      // steps.
      var inR = new bool[n];
      int deepest = -1;
      // Walking the order backwards visits every child before its parent, so inR of each child is
      // final when its parent reads it.
      for (int k = order.Count - 1; k >= 0; k--)
      {
        int b = order[k];
        bool yes = rig.Skinned != null && rig.Skinned[b];
        // The first skinned bone met going backwards is the last in parent-first order, which is
        // why it is named deepest.
        if (yes && deepest < 0) deepest = b;
        foreach (int c in kids[b])
          if (inR[c]) yes = true;
        inR[b] = yes;
      }
      if (deepest < 0)
      {
        // A rig no vertex refers to. Shaking it should cost a body, not
        // the creature.
        float height = Mathf.Max(0.2f, rig.Height);
        // A missing radius falls back to a quarter of the height; either way it stays between 0.05
        // and half the height, so the capsule never inverts.
        float radius = Mathf.Clamp(rig.Radius > 0f ? rig.Radius : height * LimbStep,
          0.05f, height * 0.5f);
        // order is never empty here since n > 0, but the guard keeps bone 0 as the fallback.
        int r = order.Count > 0 ? order[0] : 0;
        plan.Add(new DollBody {
          Bone = r, Part = DollPart.Root, Name = rig.Names[r],
          Radius = radius * 0.8f, Mass = 10f,
          From = rig.Pos[r] + rig.Up * radius,
          To = rig.Pos[r] + rig.Up * Mathf.Max(radius, height - radius)
        });
        note = "no skin bones; one stiff body";
        return plan;
      }

      // The region the skin occupies.
      int lca = -1;
      for (int i = 0; i < n; i++)
        if (seen[i] && rig.Skinned != null && rig.Skinned[i])
          lca = lca < 0 ? i : Common(lca, i, rig.Parent, depth);
      if (lca < 0) lca = deepest;

      // How far it extends, for scaling everything that follows.
      float span = Span(rig, inR);
      // S is the size every later fraction scales by: the larger of height, width, and 0.6 of the
      // skin's span, never under 0.05. A 1.8-high beast with a 2.5 span gives S = 1.8.
      float S = Mathf.Max(Mathf.Max(rig.Height, rig.Radius * 2f),
        Mathf.Max(span * 0.6f, 0.05f));

      // reach: how far each region bone's subtree extends; tip: how far a
      // childless end runs on, going via named end markers below it.
      var reach = new float[n];
      var tip = new float[n];
      for (int k = order.Count - 1; k >= 0; k--)
      {
        int i = order[k];
        if (!inR[i]) continue;
        float best = 0f;
        bool any = false;
        foreach (int c in kids[i])
        {
          if (!inR[c] || Excluded(rig.Names[c])) continue;
          any = true;
          // An excluded child, such as a jaw, adds nothing to how far its parent reaches.
          best = Mathf.Max(best, Dist(rig, i, c) + reach[c]);
        }
        if (!any)
        {
          foreach (int c in kids[i])
            if (!inR[c] && IsEndMark(rig.Names[c]))
              tip[i] = Mathf.Max(tip[i], Dist(rig, i, c));
          int parent = rig.Parent[i];
          if (parent >= 0)
            tip[i] = Mathf.Min(tip[i], 0.5f * Dist(rig, parent, i));
          best = tip[i];
        }
        reach[i] = best;
      }

      float sig = SigBranch * S;

      // The hips: from the human map, otherwise the first bone below the
      // region where two significant branches part.
      int q = Role(rig, HHips, inR, lca);
      if (q < 0)
      {
        q = lca;
        int parent = lca;
        // Bounded by n steps so a bad parent table cannot loop forever.
        for (int step = 0; step < n; step++)
        {
          int only = -1, count = 0;
          foreach (int c in kids[parent])
          {
            if (!inR[c] || reach[c] < sig || Excluded(rig.Names[c])) continue;
            count++;
            only = c;
          }
          if (count >= 2) { q = parent; break; }
          // With no significant child the walk stops and the hips stay at the last single-branch
          // bone reached, starting from lca.
          if (count == 0) break;
          parent = only;
        }
      }
      // The head: from the human map where that is below the hips,
      // otherwise by name.
      int J = Role(rig, HHead, inR, lca);
      // A mapped head at or above the hips is refused; the centreline has to run down from the
      // hips to it.
      if (J >= 0 && !Below(q, J, rig.Parent)) J = -1;
      if (J < 0) J = FindHead(rig, inR, q, kids);
      // A creature with no head named as one still has a tie bone, and
      // where that is below the hips it stands in for the head.
      if (J < 0 && rig.Tie >= 0 && rig.Tie < n && inR[rig.Tie]
        && Below(q, rig.Tie, rig.Parent) && rig.Tie != q)
        J = rig.Tie;
      int T = (rig.Tie >= 0 && rig.Tie < n && inR[rig.Tie]) ? rig.Tie
        : Role(rig, HNeck, inR, lca);

      // The centreline: hips to head.
      var path = new List<int>();
      if (J >= 0)
      {
        // The walk stops at the hips or at a root, so a head not under the hips would give a path
        // that does not start at q; the check above rules that out.
        for (int i = J; i >= 0 && i != q; i = rig.Parent[i]) path.Add(i);
        path.Add(q);
        path.Reverse();
      }
      else path.Add(q);

      // Where the body's centre is. Where two or more significant children
      // of the hips actually sit, if that is well away from the hips bone,
      // is where the centreline starts.
      var pos = new Dictionary<int, int>();
      for (int i = 0; i < path.Count; i++) pos[path[i]] = i;
      Vector3 centre = rig.Pos[q];
      {
        Vector3 convened = Vector3.zero;
        int meets = 0;
        foreach (int c in kids[q])
        {
          if (!inR[c] || reach[c] < sig || Excluded(rig.Names[c])) continue;
          convened += rig.Pos[c];
          meets++;
        }
        if (meets >= 2)
        {
          Vector3 there = convened / meets;
          // Only a shift over 0.15 of S moves the centre; at S = 1.8 that is 0.27, so small
          // offsets keep the hips bone.
          if ((there - centre).magnitude > 0.15f * S) centre = there;
        }
      }
      // How far along the centreline each joint sits, the first step
      // measured from the centre.
      var off = new float[path.Count];
      for (int i = 1; i < path.Count; i++)
        off[i] = off[i - 1] + (i == 1 ? (rig.Pos[path[1]] - centre).magnitude
          : Dist(rig, path[i - 1], path[i]));

      // The branches: chains off the region above the hips and off the
      // path, each following its longest continuation.
      var branches = new List<Branch>();
      var spine = new List<int>();
      // Collects the bones from the hips' parent up to and including lca, so branches growing off
      // them are found too.
      for (int i = q; i >= 0 && i != lca; i = rig.Parent[i]) spine.Add(rig.Parent[i]);
      foreach (int b in spine)
        foreach (int c in kids[b])
          if (inR[c] && c != q && !spine.Contains(c) && reach[c] >= sig
            && !Excluded(rig.Names[c]))
            AddBranch(rig, kids, inR, reach, tip, c, 0, 1f, sig, S, branches);
      for (int k = 0; k < path.Count; k++)
      {
        int b = path[k];
        bool head = J >= 0 && k == path.Count - 1;
        foreach (int c in kids[b])
        {
          if (!inR[c] || pos.ContainsKey(c) || Excluded(rig.Names[c])) continue;
          // Off the head a branch must reach LimbStep of S, a stricter bar than elsewhere, and it
          // gets half weight.
          if (reach[c] < (head ? LimbStep * S : sig)) continue;
          AddBranch(rig, kids, inR, reach, tip, c, k, head ? 0.5f : 1f, sig, S, branches);
        }
      }

      for (int b = 0; b < branches.Count; b++)
        ChooseOnBranch(rig, branches[b], S);

      // Spine and neck: a segment at the named chest, or else where
      // branches grow off the centreline, and one at the neck, where there
      // is room for them; then the head.
      var spineList = new List<int> { 0 };
      var kind = new Dictionary<int, DollPart>();
      var onPath = new bool[path.Count];
      foreach (var b in branches)
        if (b.OnBody >= 0 && b.Chosen.Count > 0) onPath[b.OnBody] = true;
      int e = path.Count - 1;
      int at = -1;
      // The named parts are tried chest first; one at the centreline's ends does not count.
      foreach (int want in new[] { HChest, HUpperChest, HSpine })
      {
        int id = Role(rig, want, inR, lca);
        int pk;
        if (id >= 0 && pos.TryGetValue(id, out pk) && pk > 0 && pk < e) { at = pk; break; }
      }
      int tk;
      int tiePk = T >= 0 && pos.TryGetValue(T, out tk) ? tk : -1;
      for (int i = 1; i < e; i++)
      {
        // With a named chest only that joint becomes a spine segment; without one, every joint
        // where a limb was chosen does.
        bool forSpine = at >= 0 ? i == at : onPath[i];
        bool neck = i == tiePk;
        if (!(forSpine || neck)) continue;
        // A joint on the centreline asks for a segment; one too close to
        // the last, or to the head, is left out.
        if (off[i] - off[spineList[spineList.Count - 1]] < (forSpine ? 0.1f : MinGap) * S) continue;
        // A neck may not sit within 0.06 of S of the head end, a spine joint not within MinGap of it, so it can
        // be closer to the head than a spine joint.
        if (off[e] - off[i] < (neck ? 0.06f : MinGap) * S) continue;
        spineList.Add(i);
        kind[i] = neck ? DollPart.Neck : DollPart.Spine;
      }
      // The head segment is only added when the centreline is at least 0.04 of S long.
      if (e > 0 && off[e] >= 0.04f * S) { spineList.Add(e); kind[e] = DollPart.Head; }

      // Between neighbours the gap is too wide: split it, at the joint
      // nearest each cut.
      for (int a = 0; a + 1 < spineList.Count; a++)
      {
        int i0 = spineList[a], i1 = spineList[a + 1];
        float width = off[i1] - off[i0];
        // Gaps are cut into parts of about SpineStep of S; a gap of 0.75 of S gives 3 parts, so up
        // to 2 extra joints, each nearest its cut yet at least MinGap from both neighbours.
        int parts = Mathf.RoundToInt(width / (SpineStep * S));
        if (parts < 2) continue;
        var extra = new List<int>();
        int from = i0;
        for (int c = 1; c < parts; c++)
        {
          float want = off[i0] + width * c / parts;
          int choice = -1; float best = float.MaxValue;
          for (int i = from + 1; i < i1; i++)
          {
            if (off[i] - off[from] < MinGap * S || off[i1] - off[i] < MinGap * S) continue;
            float d = Mathf.Abs(off[i] - want);
            if (d < best) { best = d; choice = i; }
          }
          if (choice < 0) continue;
          extra.Add(choice);
          from = choice;
        }
        foreach (int i in extra) kind[i] = DollPart.Spine;
        spineList.InsertRange(a + 1, extra);
        // The new joints are skipped over so the loop goes on from the old upper end.
        a += extra.Count;
      }

      foreach (int i in spineList)
      {
        // Node 0 maps to lca rather than the hips, so the root body is tied to the top of the
        // skinned region.
        var b = new DollBody { Bone = i == 0 ? lca : path[i], Node = i };
        if (i == 0)
        {
          // The root carries the body and is never dropped for the
          // joint budget.
          b.Part = DollPart.Root;
          b.Priority = 1000f;
        }
        else
        {
          b.Part = kind[i];
          b.Priority = b.Part == DollPart.Head ? 900f
            : b.Part == DollPart.Neck ? 700f
            : (onPath[i] || i == at) ? 800f   // the centreline outranks a branch's joint
            : 450f;
        }
        plan.Add(b);
      }
      for (int k = 0; k < branches.Count; k++)
      {
        var b = branches[k];
        float scale = Mathf.Min(1f, b.Length / S);
        for (int j = 0; j < b.Chosen.Count; j++)
          plan.Add(new DollBody
          {
            Bone = b.Path[b.Chosen[j]], Node = b.Chosen[j],
            Part = DollPart.Limb, Branch = k, Seg = j,
            Priority = ((j == 0 ? 500f : j == 1 ? 300f : 150f) + 100f * scale) * b.Factor
          });
      }

      // A branch chain and the spine can both end at the same bone;
      // the plan keeps it once.
      var dup = new HashSet<int>();
      // The first body per bone wins, which keeps the centreline's entry over a branch's.
      plan.RemoveAll(b => !dup.Add(b.Bone));

      // The joint budget: the lowest priorities go first, the root never.
      while (plan.Count > most)
      {
        float low = float.MaxValue;
        foreach (var b in plan) if (b.Part != DollPart.Root) low = Mathf.Min(low, b.Priority);
        int before = plan.Count;
        // Everything within 0.5 of the lowest goes at once, so equally ranked pairs such as left
        // and right limbs leave together.
        plan.RemoveAll(b => b.Part != DollPart.Root && b.Priority <= low + 0.5f);
        if (plan.Count == before) break;          // everything left is the root
      }

      // Parent by the hierarchy: the nearest ancestor the plan kept.
      // Sorting by depth puts parents before children.
      var planIndex = new Dictionary<int, int>();
      // Depth order makes a parent's index lower than its child's; the mass pass below relies on
      // that.
      plan.Sort((x, y) => depth[x.Bone].CompareTo(depth[y.Bone]));
      for (int i = 0; i < plan.Count; i++) planIndex[plan[i].Bone] = i;
      for (int i = 0; i < plan.Count; i++)
      {
        plan[i].Parent = -1;
        if (plan[i].Part == DollPart.Root) continue;
        int up = rig.Parent[plan[i].Bone];
        // A body whose ancestors were all dropped keeps Parent -1.
        while (up >= 0)
        {
          int id;
          if (planIndex.TryGetValue(up, out id)) { plan[i].Parent = id; break; }
          up = rig.Parent[up];
        }
      }

      // Joints: ends and radii.
      float minSpine = Mathf.Clamp(rig.Radius > 0f ? rig.Radius * 0.6f : 0.1f * S,
        0.05f * S, 0.18f * S);
      var spineJoints = new List<DollBody>();
      foreach (var b in plan) if (b.Branch < 0) spineJoints.Add(b);
      spineJoints.Sort((x, y) => x.Node.CompareTo(y.Node));
      for (int i = 0; i < spineJoints.Count; i++)
      {
        DollBody body = spineJoints[i];
        // Sorted by node, the next spine body is the one nearer the head, so each runs up to the
        // next.
        DollBody above = i + 1 < spineJoints.Count ? spineJoints[i + 1] : null;
        body.From = body.Part == DollPart.Root
          ? centre : rig.Pos[body.Bone];
        if (body.Part == DollPart.Head) body.To = HeadEnd(rig, kids, body.Bone, branches, S);
        else if (above != null) body.To = rig.Pos[above.Bone];
        else
        {
          // Nothing kept ahead of it: it runs to the end of the centreline,
          // or is a stub if it is the end.
          body.To = body.Node < e ? rig.Pos[path[e]] : body.From;
        }
      }

      // How far to the side the branches off each spine body start, which
      // sizes that body across.
      var siderad = new Dictionary<DollBody, float>();
      foreach (var body in plan)
      {
        if (body.Branch < 0 || body.Seg != 0 || body.Parent < 0) continue;
        var a = plan[body.Parent];
        if (a.Branch >= 0) continue;
        // Only the sideways distance counts, so a limb hanging straight down from the spine does
        // not widen it.
        float r = Mathf.Abs(Vector3.Dot(rig.Pos[body.Bone] - a.From, rig.Right));
        if (r < 0.03f * S) continue;
        float was;
        siderad[a] = siderad.TryGetValue(a, out was) ? Mathf.Max(was, r) : r;
      }
      float widest = 0f;
      foreach (float r in siderad.Values) widest = Mathf.Max(widest, r);
      // Spine bodies with no limbs take 0.7 of the widest side offset, between 0.04 and 0.2 of S,
      // or minSpine if no limb sits out to the side.
      float across = widest > 0f
        ? Mathf.Clamp(widest * 0.7f, 0.04f * S, 0.2f * S) : minSpine;
      if (rig.Radius > 0f) across = Mathf.Min(across, rig.Radius * 1.1f);
      foreach (var body in spineJoints)
      {
        var seg = body.To - body.From;
        float len = seg.magnitude;
        if (body.Part == DollPart.Head)
          body.Radius = Mathf.Clamp(0.4f * len, 0.035f * S, 0.1f * S);
        else
        {
          float r;
          r = siderad.TryGetValue(body, out r)
            ? Mathf.Clamp(r * 0.8f, 0.04f * S, 0.2f * S) : across;
          if (rig.Radius > 0f) r = Mathf.Min(r, rig.Radius * 1.1f);
          body.Radius = body.Part == DollPart.Neck
            ? Mathf.Max(0.025f * S, r * 0.55f) : r;
        }
      }
      foreach (var b in plan)
      {
        if (b.Branch < 0) continue;
        var br = branches[b.Branch];
        int last = br.Path.Count;
        int node = b.Node;                        // the bone being made a body
        b.From = rig.Pos[b.Bone];
        int nxt = -1;
        for (int i = b.Seg + 1; i < br.Chosen.Count && nxt < 0; i++)
          if (planIndex.ContainsKey(br.Path[br.Chosen[i]])) nxt = br.Chosen[i];
        if (nxt >= 0) b.To = rig.Pos[br.Path[nxt]];
        else if (node >= last - 1 && br.Seg[last - 1] <= 0f)
        {
          // The end of a chain with no length past it: run on along the
          // bone, away from its parent.
          int parent = rig.Parent[b.Bone];
          Vector3 dir = parent >= 0
            ? rig.Pos[b.Bone] - rig.Pos[parent] : -rig.Up;
          float len = dir.magnitude;
          if (len < 1e-5f) { dir = -rig.Up; len = 1f; }
          b.To = b.From + dir / len * Mathf.Clamp(0.5f * len, 0.03f * S, 0.15f * S);
        }
        else
        {
          // Carried on past the joints whose segments keep up with this
          // one, to the tip if they all do.
          float ownSeg = br.Seg[node];
          int j = node + 1;
          while (j < last && br.Seg[j] > 0f && br.Seg[j] >= 0.5f * ownSeg) j++;
          b.To = j < last ? rig.Pos[br.Path[j]]
            : TipOf(rig, kids, tip, br.Path[last - 1]);
        }
        float length = (b.To - b.From).magnitude;
        // Limb radius is a fifth of its length, held between 0.015 and 0.07 of S.
        b.Radius = Mathf.Clamp(0.2f * length, 0.015f * S, 0.07f * S);
      }

      // A span of no length becomes a point; bad numbers void the plan.
      foreach (var b in plan)
      {
        float gap = (b.To - b.From).sqrMagnitude;
        if (gap < 1e-8f) b.To = b.From;
        // One bad body voids the whole plan rather than leaving a doll with a hole in it.
        if (!Finite(b.From) || !Finite(b.To) || float.IsNaN(b.Radius))
        {
          note = "bad numbers";
          plan.Clear();
          return plan;
        }
        b.Name = rig.Names[b.Bone];
      }

      // Masses: a total by the creature's size, shared by each body's
      // volume.
      float total = Mathf.Clamp(20f * (S / 1.8f) * (S / 1.8f), 3f, 120f);
      float available = 0f;
      var weight = new float[plan.Count];
      for (int i = 0; i < plan.Count; i++)
      {
        var b = plan[i];
        float r = b.Radius;
        float cyl = Mathf.PI * r * r * (b.To - b.From).magnitude
          + (4f / 3f) * Mathf.PI * r * r * r;
        weight[i] = cyl;
        available += cyl;
      }
      float heaviest = 0f;
      for (int i = 0; i < plan.Count; i++)
      {
        // Each body's share is its capsule volume, cylinder plus sphere, over the sum of all.
        plan[i].Mass = total * weight[i] / Mathf.Max(1e-9f, available);
        heaviest = Mathf.Max(heaviest, plan[i].Mass);
      }
      // Neighbouring bodies kick each other, and a tiny one next to heavy
      // ones is where it shows, so no body is far lighter than the
      // heaviest or than its parent.
      for (int i = 0; i < plan.Count; i++)
        plan[i].Mass = Mathf.Max(new[] { plan[i].Mass, heaviest / 10f, 0.05f });
      for (int i = 0; i < plan.Count; i++)
      {
        // Needs the parent earlier in the list so its mass is already final; the depth sort
        // guarantees it.
        if (plan[i].Parent < 0 || plan[i].Parent >= i) continue;
        plan[i].Mass = Mathf.Max(plan[i].Mass, plan[plan[i].Parent].Mass / 3f);
      }

      // Swing limits by part.
      foreach (var b in plan) switch (b.Part)
      {
        case DollPart.Spine: b.Twist = 20f; b.Swing1 = 15f; b.Swing2 = 15f; break;
        case DollPart.Neck:  b.Twist = 30f; b.Swing1 = 25f; b.Swing2 = 20f; break;
        case DollPart.Head:  b.Twist = 35f; b.Swing1 = 25f; b.Swing2 = 20f; break;
        case DollPart.Root:  break;               // free
        default:
          // A limb split into three or more pieces gets the tighter limits, as it bends in more
          // places.
          if (branches[b.Branch].Chosen.Count >= 3) { b.Twist = 30f; b.Swing1 = 20f; b.Swing2 = 25f; }
          else if (b.Seg == 0 && branches[b.Branch].Arm) { b.Twist = 70f; b.Swing1 = 95f; b.Swing2 = 45f; }
          else if (b.Seg == 0) { b.Twist = 50f; b.Swing1 = 40f; b.Swing2 = 25f; }
          else { b.Twist = 60f; b.Swing1 = 30f; b.Swing2 = 25f; }
          break;
      }

      int arms = 0;
      foreach (var b in branches) if (b.Arm) arms++;
      note = "centre " + rig.Names[q] + (J >= 0 ? ", head " + rig.Names[J] : ", no head")
        + ", " + branches.Count + " branches"
        + (arms > 0 ? " (" + arms + " arms, free to hang at the shoulder)" : "")
        + ", size " + S.ToString("0.00");
      return plan;
    }

    // A chain off the centreline.
    sealed class Branch
    {
      internal List<int> Path, Chosen = new List<int>();
      internal float[] Seg;
      internal float Length, Factor = 1f;
      internal int OnBody;
      internal int Center;
      internal bool Arm;
    }

    static void AddBranch(DollRig rig, List<int>[] kids, bool[] inR,
      float[] reach, float[] tip, int start, int onBody, float factor,
      float sig, float S, List<Branch> branches)
    {
      var br = new Branch { Path = new List<int>(), OnBody = onBody, Factor = factor,
        Center = rig.Parent[start] >= 0 ? rig.Parent[start] : start };
      // Each step follows the child that reaches farthest; the step count caps the walk at the
      // bone count.
      for (int b = start, step = 0; step < rig.Count && b >= 0; step++)
      {
        br.Path.Add(b);
        int next = -1; float best = -1f;
        foreach (int c in kids[b])
          if (inR[c] && !Excluded(rig.Names[c]))
          {
            float r = Dist(rig, b, c) + reach[c];
            if (r > best) { best = r; next = c; }
          }
        b = next;
      }
      br.Seg = new float[br.Path.Count];
      for (int j = 0; j + 1 < br.Path.Count; j++)
        br.Seg[j] = Dist(rig, br.Path[j], br.Path[j + 1]);
      // The last entry holds the run-on past the chain's end, not a bone-to-bone length.
      br.Seg[br.Path.Count - 1] = tip[br.Path[br.Path.Count - 1]];
      foreach (float x in br.Seg) br.Length += x;
      branches.Add(br);
      // Past the fourth level out the chains are hairs and spines growing
      // out of hairs -- past the joint budget well before they run out.
      if (factor < SpineStep) return;
      var setIn = new HashSet<int>(br.Path);
      for (int j = 0; j + 1 < br.Path.Count; j++)
        foreach (int c in kids[br.Path[j]])
          if (inR[c] && !setIn.Contains(c) && reach[c] >= Mathf.Max(sig, LimbStep * br.Length)
            && !Excluded(rig.Names[c]))
            AddBranch(rig, kids, inR, reach, tip, c, -1, factor * 0.6f, sig, S, branches);
    }

    // Whether a bone's name says upper arm, leaving out forearms, lower
    // arms and armour.
    internal static bool ArmName(string name)
    {
      if (string.IsNullOrEmpty(name)) return false;
      var b = new StringBuilder();
      // Only letters are kept, so separators and digits cannot split "upper_arm" from "upperarm".
      foreach (char c in name.ToLowerInvariant()) if (c >= 'a' && c <= 'z') b.Append(c);
      string s = b.ToString();
      if (s.Contains("fore") || s.Contains("lowerarm") || s.Contains("armature")
        || s.Contains("armor") || s.Contains("armour")) return false;
      return s.Contains("upperarm") || s.EndsWith("arm");
    }

    // Which bones on a branch are bodies. A human rig says so; an animal
    // one is just a length, scored by where along it they sit.
    static void ChooseOnBranch(DollRig rig, Branch br, float S)
    {
      int last = br.Path.Count;
      if (rig.Human != null)
      {
        int shoulder = -1, foreArm = -1;
        for (int j = 0; j < last; j++)
        {
          int h = rig.Human[br.Path[j]];
          if (h == HLUpLeg || h == HRUpLeg || h == HLArm || h == HRArm)
            shoulder = j;
          else if ((h == HLLeg || h == HRLeg || h == HLForeArm || h == HRForeArm)
            && shoulder >= 0 && foreArm < 0)
            foreArm = j;
        }
        if (shoulder >= 0)
        {
          int h = rig.Human[br.Path[shoulder]];
          br.Arm = h == HLArm || h == HRArm || ArmName(rig.Names[br.Path[shoulder]]);
          br.Chosen.Add(shoulder);
          if (foreArm > shoulder) br.Chosen.Add(foreArm);
          return;
        }
      }
      if (br.Length <= 0f) return;
      float most = 0f;
      foreach (float x in br.Seg) most = Mathf.Max(most, x);
      int count = 0;
      for (int j = 0; j + 1 < last; j++) if (br.Seg[j] >= 0.5f * most) count++;
      Vector3 centre = rig.Pos[br.Center];
      int e = 0;
      for (; e < last - 1; e++)
      {
        // Short segments at the start, under 0.6 of the longest, and wing-like ones running
        // sideways from the centre toward a longer chain, are skipped so the first body lands on
        // the limb proper.
        bool tooShort = br.Seg[e] < 0.6f * most;
        bool wingish = false;
        if (!tooShort && e + 1 < last)
        {
          var from = rig.Pos[br.Path[e]];
          var to = rig.Pos[br.Path[e + 1]];
          float rin = Mathf.Abs(Vector3.Dot(from - centre, rig.Right));
          float rout = Mathf.Abs(Vector3.Dot(to - centre, rig.Right));
          var across = to - from;
          // What the chain still runs on for past this segment.
          float ahead = 0f;
          for (int j = e + 1; j + 1 < last; j++) ahead += br.Seg[j];
          wingish = rin < Mathf.Max(LimbStep * rout, 0.05f * S) && across.magnitude > 1e-5f
            && Mathf.Abs(Vector3.Dot(across.normalized, rig.Right)) >= 0.45f
            && ahead >= 0.8f * br.Seg[e];
        }
        if (tooShort || wingish) continue;
        break;
      }
      bool nearCentre = Mathf.Abs(Vector3.Dot(rig.Pos[br.Path[e]] - centre, rig.Right))
        < MinGap * S;
      // Three bodies only for a long branch with three or more long segments starting close to the
      // centre; otherwise two at most.
      int want = br.Length >= 0.5f * S && count >= 3 && nearCentre ? 3 : 2;
      int parts = Mathf.Clamp(Mathf.RoundToInt(br.Length / (LimbStep * S)), 1, want);
      float rest = 0f;
      for (int j = e; j < last; j++) rest += br.Seg[j];
      if (rest < 0.04f * S) return;
      br.Chosen.Add(e);
      br.Arm = ArmName(rig.Names[br.Path[e]]);
      var offs = new float[last + 1];
      for (int j = e + 1; j <= last; j++) offs[j] = offs[j - 1] + br.Seg[j - 1];
      float longest = 0f; for (int j = e; j < last; j++) longest = Mathf.Max(longest, br.Seg[j]);
      int from2 = e;
      for (int c = 1; c < parts; c++)
      {
        float want2 = rest * c / parts;
        int choice = -1; float best = float.MaxValue;
        // First only joints that start a long segment, then any.
        for (int pass = 0; pass < 2 && choice < 0; pass++)
          for (int j = from2 + 1; j < last; j++)
          {
            // Cuts keep 0.06 of S from the previous one and 0.04 of S before the end.
            if (offs[j] - offs[from2] < 0.06f * S) continue;
            if (rest - offs[j] < 0.04f * S) continue;
            if (pass == 0 && br.Seg[j] < 0.5f * longest) continue;
            float d = Mathf.Abs(offs[j] - want2);
            if (d < best) { best = d; choice = j; }
          }
        if (choice < 0) break;
        br.Chosen.Add(choice); from2 = choice;
      }
    }

    // Where the head body ends: the farthest bone below the head, within
    // reach, that no branch took; otherwise a step on along the bone.
    static Vector3 HeadEnd(DollRig rig, List<int>[] kids, int head,
      List<Branch> branches, float S)
    {
      var pk = new HashSet<int>();
      foreach (var br in branches) if (br.Chosen.Count > 0) pk.Add(br.Path[0]);
      var at = rig.Pos[head];
      Vector3 far = at; float best = 0f;
      var stack = new Stack<int>();
      foreach (int child in kids[head]) stack.Push(child);
      while (stack.Count > 0)
      {
        int c = stack.Pop();
        if (pk.Contains(c)) continue;
        float d = (rig.Pos[c] - at).magnitude;
        // Only bones within 0.35 of S are taken, so a long tail under the head cannot stretch it.
        if (d <= 0.35f * S && d > best) { best = d; far = rig.Pos[c]; }
        foreach (int child in kids[c]) stack.Push(child);
      }
      if (best >= 0.03f * S) return far;
      int parent = rig.Parent[head];
      Vector3 along = parent >= 0 ? at - rig.Pos[parent] : rig.Up;
      float len = along.magnitude;
      if (len < 1e-5f) { along = rig.Up; len = 1f; }
      // The fallback runs on along the bone by half its length, held between 0.06 and 0.15 of S.
      return at + along / len * Mathf.Clamp(len * 0.5f, 0.06f * S, 0.15f * S);
    }

    static int FindHead(DollRig rig, bool[] inR, int q, List<int>[] kids)
    {
      int best = -1, bestScore = 0, bestDepth = int.MaxValue;
      var stack = new Stack<KeyValuePair<int, int>>();
      stack.Push(new KeyValuePair<int, int>(q, 0));
      while (stack.Count > 0)
      {
        var it = stack.Pop();
        int i = it.Key;
        if (i != q && inR[i])
        {
          int score = HeadScore(rig.Names[i]);
          if (score >= 2)
          {
            // A head candidate under the tie bone is favoured by two; ties go to the shallower
            // bone.
            if (rig.Tie >= 0 && Below(rig.Tie, i, rig.Parent)) score += 2;
            if (score > bestScore || (score == bestScore && it.Value < bestDepth))
            { best = i; bestScore = score; bestDepth = it.Value; }
          }
        }
        foreach (int c in kids[i]) if (inR[c]) stack.Push(new KeyValuePair<int, int>(c, it.Value + 1));
      }
      return best;
    }

    internal static int HeadScore(string name)
    {
      var words = Words(name);
      if (words.Count == 0) return 0;
      foreach (string w in words)
        if (w == "end" || w == "attach" || w == "target" || w == "ik" || w == "ctrl"
          || w == "helmet" || w == "fx" || w == "effect" || w == "look" || w == "aim"
          || w == "nub")
          return 0;
      // The last word, past sides and numbers, is the one that names the
      // bone.
      for (int i = words.Count - 1; i >= 0; i--)
      {
        string w = words[i];
        if (w == "l" || w == "r" || w == "left" || w == "right" || IsNumber(w)) continue;
        return w == "head" ? 2 : 0;
      }
      return 0;
    }

    internal static bool Excluded(string name)
    {
      foreach (string word in Words(name))
        switch (word)
        {
          case "jaw": case "lip": case "eye": case "ear": case "mouth":
          case "teeth": case "tooth": case "cheek": case "beard": case "horns":
          case "mount": case "lips": case "eyes": case "brow": case "nose":
          case "ears": case "horn": case "ctrl": case "hair": case "pole":
          case "tongue": case "pincer": case "eyelid": case "attach":
          case "target": case "helper": case "saddle": case "weapon":
          case "shield": case "effect": case "mandible": case "ik": case "fx":
            return true;
        }
      return false;
    }

    internal static bool IsEndMark(string name)
    {
      foreach (string word in Words(name))
        if (word == "end" || word == "nub" || word == "tip") return true;
      return false;
    }

    internal static List<string> Words(string name)
    {
      var words = new List<string>();
      if (string.IsNullOrEmpty(name)) return words;
      // Only the part after the last namespace separator counts; a trailing separator leaves the
      // name whole.
      int cut = Math.Max(name.LastIndexOf(':'), name.LastIndexOf('|'));
      if (cut >= 0 && cut < name.Length - 1) name = name.Substring(cut + 1);
      var b = new StringBuilder();
      char prev = '\0';
      foreach (char c in name)
      {
        bool start = !char.IsLetterOrDigit(c)
          || (char.IsUpper(c) && char.IsLower(prev))
          || (char.IsDigit(c) != char.IsDigit(prev) && b.Length > 0);
        if (start && b.Length > 0) { words.Add(b.ToString().ToLowerInvariant()); b.Length = 0; }
        if (char.IsLetterOrDigit(c)) b.Append(c);
        prev = c;
      }
      if (b.Length > 0) words.Add(b.ToString().ToLowerInvariant());
      return words;
    }

    static bool IsNumber(string s)
    {
      foreach (char c in s) if (!char.IsDigit(c)) return false;
      return s.Length > 0;
    }

    // The first bone mapped to a humanoid part that the skin reaches, and
    // that is at or below the top of the region.
    static int Role(DollRig rig, int role, bool[] inR, int lca)
    {
      if (rig.Human == null) return -1;
      // Limited to both lengths, so a human map shorter or longer than the rig is not overrun.
      for (int i = 0; i < rig.Human.Length && i < rig.Count; i++)
        if (rig.Human[i] == role && inR[i] && (i == lca || Below(lca, i, rig.Parent)))
          return i;
      return -1;
    }

    static bool Below(int a, int b, int[] parent)
    {
      if (a < 0 || b < 0) return false;
      // Strict ancestry: a bone is not below itself, and the walk is capped at the table's length.
      for (int i = parent[b], step = 0; i >= 0 && step < parent.Length; i = parent[i], step++)
        if (i == a) return true;
      return false;
    }

    static int Common(int a, int b, int[] parent, int[] depth)
    {
      while (depth[a] > depth[b]) a = parent[a];
      while (depth[b] > depth[a]) b = parent[b];
      while (a != b && a >= 0 && b >= 0) { a = parent[a]; b = parent[b]; }
      // Bones in separate trees meet at -1; then the other side is returned.
      return a < 0 ? b : a;
    }

    static float Dist(DollRig rig, int a, int b)
    {
      return (rig.Pos[a] - rig.Pos[b]).magnitude;
    }

    // How far the skin extends: the widest gap between any two skinned
    // bones the skin reaches.
    static float Span(DollRig rig, bool[] inR)
    {
      var pts = new List<Vector3>();
      for (int i = 0; i < rig.Count; i++)
        if (inR[i] && rig.Skinned[i]) pts.Add(rig.Pos[i]);
      // Past 400 points the pairwise check is replaced; the box diagonal can only overstate the
      // span.
      if (pts.Count > 400)
      {
        // Too many for every pair: the bounding box's diagonal instead.
        Vector3 lo = pts[0], hi = pts[0];
        foreach (var p in pts) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
        return (hi - lo).magnitude;
      }
      float best = 0f;
      for (int a = 0; a < pts.Count; a++)
        for (int b = a + 1; b < pts.Count; b++)
          best = Mathf.Max(best, (pts[a] - pts[b]).sqrMagnitude);
      return Mathf.Sqrt(best);
    }

    // Where a chain ends past its last bone: toward its farthest end
    // marker, by the tip length; the bone itself if it has none.
    static Vector3 TipOf(DollRig rig, List<int>[] kids, float[] tip, int leaf)
    {
      Vector3 at = rig.Pos[leaf]; Vector3 far = at; float best = 0f;
      foreach (int c in kids[leaf])
      {
        if (!IsEndMark(rig.Names[c])) continue;
        float d = (rig.Pos[c] - at).sqrMagnitude;
        if (d > best) { best = d; far = rig.Pos[c]; }
      }
      // The tip length is laid along the direction to the farthest marker, not to the marker
      // itself.
      return best > 1e-10f ? at + (far - at) / Mathf.Sqrt(best) * tip[leaf] : at;
    }

    static bool Finite(Vector3 v)
    {
      return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
        && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    }
  }
}

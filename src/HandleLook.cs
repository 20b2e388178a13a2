using UnityEngine;

namespace PackBeasts;

// A riding handle's look: a leather pad, two raised leather straps with a brass rivet each, and a leather
// bar on top with a brass cap at each end.
internal static class HandleLook
{
    // Dims in metres at size 1:
    internal const float BarLength = 0.23f;
    internal const float StrapX = 0.085f;
    internal const float PadTop = 0.012f;
    internal const float CapIn = 0.003f;

    // all parts centred at their x: leather on the pad, leather on the straps and the bar, brass rivets and caps.
    internal static GameObject Build(Materials mats, float size, float height)
    {
        // Size is clamped to between 0.1 and 5 so a bad setting can't make the mesh vanish or grow
        // huge.
        size = Mathf.Clamp(size, 0.1f, 5f);
        float strap = StrapLength(height);
        var root = new GameObject("sylero_handle_look");
        root.AddComponent<BagLook>();
        var parts = new GameObject("parts");
        parts.transform.SetParent(root.transform, false);
        // Only the parts child is scaled, so root keeps unit scale for whatever places it on the
        // creature.
        parts.transform.localScale = Vector3.one * size;
        Part(parts, "pad", new Vector3(0.17f, 0.025f, 0.11f), 0.011f, new Vector3(0f, 0.0125f, 0f), mats.Dark);
        foreach (var x in new[] { -StrapX, StrapX })
        {
            var side = x < 0f ? "L" : "R";
            // The strap is centred halfway up its length and rests on the pad top. For example, a
            // 0.16 strap spans 0.012 to 0.172.
            Part(parts, "strap" + side, new Vector3(0.03f, strap, 0.026f), 0.008f, new Vector3(x, strap * 0.5f + PadTop, 0f), mats.Leather);
            Part(parts, "rivet" + side, new Vector3(0.018f, 0.018f, 0.03f), 0.008f, new Vector3(x, 0.04f, 0f), mats.Brass);
        }
        var bar = new GameObject("bar");
        bar.transform.SetParent(parts.transform, false);
        // The bar sits on the strap tops, so it moves up as the straps get longer.
        bar.transform.localPosition = new Vector3(0f, strap + PadTop, 0f);
        Part(bar, "grip", new Vector3(BarLength, 0.036f, 0.04f), 0.016f, Vector3.zero, mats.Leather);
        // The caps sit just inside each bar end. For example, with a 0.23 bar they are at ±0.112.
        foreach (var x in new[] { -BarLength * 0.5f + CapIn, BarLength * 0.5f - CapIn })
            Part(bar, x < 0f ? "capL" : "capR", new Vector3(0.016f, 0.04f, 0.044f), 0.007f, new Vector3(x, 0f, 0f), mats.Brass);
        return root;
    }

    // Straps rise from the pad to the bar; clamped, so a tiny creature or a tall one still gets a handle
    // between 6 and 40 cm tall.
    internal static float StrapLength(float height)
    {
        return Mathf.Clamp(height, 0.06f, 0.4f);
    }

    static void Part(GameObject parent, string name, Vector3 size, float radius, Vector3 position, Material material)
    {
        var o = new GameObject(name);
        o.transform.SetParent(parent.transform, false);
        o.transform.localPosition = position;
        o.AddComponent<MeshFilter>().sharedMesh = BagMesh.Rounded(size, radius, 6);
        var r = o.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }
}

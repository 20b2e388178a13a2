using UnityEngine;

namespace PackBeasts;

// Hands hover and use on this collider over to the riding handle's Sadle, so the creature can be ridden
// from here too.
public class HandleTouch : MonoBehaviour, Hoverable, Interactable
{
    internal Sadle Saddle;

    /// <summary>
    /// With no Saddle set, this collider shows nothing and takes no use.
    /// </summary>
    public string GetHoverText() => Saddle != null ? Saddle.GetHoverText() : "";
    public string GetHoverName() => Saddle != null ? Saddle.GetHoverName() : "";
    public float GetHoverOffset() => Saddle != null ? Saddle.GetHoverOffset() : 0f;

    /// <summary>
    /// Use is forwarded to the same Sadle, so riding and detaching work as they do on the handle
    /// itself.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => Saddle != null && Saddle.Interact(user, hold, alt);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => Saddle != null && Saddle.UseItem(user, item);
}

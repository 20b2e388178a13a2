/*
 * Lets the local player pick up a log by pressing use on it. Hover text is built from the value
 * Riding.LogMount returns, and Interact hands this object to Riding.TakeLog.
 */
using System;
using UnityEngine;

namespace PackBeasts;

// Press USE on a carried log to pick it up.
internal sealed class LogGrip : MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverText()
    {
        var rider = PackBeasts.Riding.LogMount(out _);
        // With no mount there is no hover text at all, and the log offers nothing to do.
        if (rider == null) return "";
        if (PackBeasts.Riding.HasLog(rider)) return rider.GetHoverName() + " already carries a log";
        return (Localization.instance != null
            ? Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>]")
            : "[E]") + " " + rider.GetHoverName() + ": pick up the log";
    }

    // The hover text already names the log and the rider.
    public string GetHoverName() => "";
    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding use, a missing user, or any player other than the local one returns false, so
        // only the local player's single press reaches TakeLog.
        if (hold || user == null || user != Player.m_localPlayer) return false;
        try { return PackBeasts.Riding.TakeLog(gameObject); }
        catch (Exception e)
        {
            PackBeastsPlugin.Log.LogDebug("Picking up a log failed: " + e.Message);
            return false;
        }
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

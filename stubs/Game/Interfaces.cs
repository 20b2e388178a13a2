// Stand-in for the game: interfaces of hoverable, interactable and controllable things.
public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public partial interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

// What a player controls while attached to it (a saddle, a ship's rudder).
public partial interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(UnityEngine.Vector3 moveDir, UnityEngine.Vector3 lookDir, bool run, bool autoRun, bool block);
    UnityEngine.Component GetControlledComponent();
    UnityEngine.Vector3 GetPosition();
    bool IsValid();
}

// Something a TextInput writes its text back to.
public partial interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public partial interface IDestructible
{
    void Damage(HitData hit);
}

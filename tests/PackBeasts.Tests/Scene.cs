using System;
using System.Collections.Generic;
using PackBeasts.Example;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PackBeasts.Tests
{
    // What a test builds in the started game: creatures and things copied from the game's prefabs, the local
    // player, keys and buttons held. Dispose takes it all away again, so the next test starts clean.
    public sealed class Scene : IDisposable
    {
        private readonly List<GameObject> m_made = new List<GameObject>();
        private readonly List<KeyCode> m_keys = new List<KeyCode>();
        private readonly List<string> m_buttons = new List<string>();

        public Player Player => Player.m_localPlayer;

        public Scene()
        {
            // A player killed by an earlier test comes back, as the game respawns one.
            if (Player.IsDead()) Player.OnSpawned(false);
            Player.transform.position = Vector3.zero;
            Player.transform.rotation = Quaternion.identity;
            Player.m_lookPitch = 0f;
            Player.SetLookDir(Vector3.forward);
        }

        // A copy of one of the game's prefabs, placed as the game spawns it.
        public GameObject Spawn(string prefab, Vector3 at)
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            m_made.Add(go);
            return go;
        }

        // Ground the test lays (the stand-in world has no terrain): a slab of terrain 1 m thick and across wide, its
        // top at the given height.
        public GameObject Ground(float top, float across)
        {
            GameObject ground = Keep(new GameObject("ground"));
            ground.layer = LayerMask.NameToLayer("terrain");
            ground.AddComponent<BoxCollider>().size = new Vector3(across, 1f, across);
            ground.transform.position = new Vector3(0f, top - 0.5f, 0f);
            return ground;
        }

        // Keeps something the test made itself, so Dispose takes it away too.
        public T Keep<T>(T made) where T : Object
        {
            m_made.Add(made is Component c ? c.gameObject : made as GameObject);
            return made;
        }

        // A lox two metres ahead of the player, tamed, and saddled when asked.
        public Character Lox(bool tamed = true, bool saddled = false)
        {
            Character lox = Spawn("Lox", new Vector3(0f, 0f, 2f)).GetComponent<Character>();
            Tameable tame = lox.GetComponent<Tameable>();
            if (tamed) tame.Tame();
            if (saddled) tame.SetSaddle(true);
            return lox;
        }

        // The local player gets on the creature's saddle, as the use key does.
        public void Ride(Character mount)
        {
            Assert(mount.GetComponent<Tameable>().m_saddle.Interact(Player, false, false), "the player couldn't get on");
        }

        // The player turns to look at the point (the camera behind looks along the same line) and the frames find it.
        public void LookAt(Vector3 point)
        {
            Vector3 dir = (point - Player.GetEyePoint()).normalized;
            Player.SetLookDir(dir);
            Player.m_lookPitch = -Mathf.Asin(dir.y) * Mathf.Rad2Deg;
            Frames(2);
        }

        // Uses the item from its hotbar slot (the inventory's first row), as its number key does.
        public void UseFromHotbar(ItemDrop.ItemData item)
        {
            Assert(item.m_gridPos.y == 0, "the item isn't on the hotbar");
            Player.UseHotbarItem(item.m_gridPos.x + 1);
        }

        public void Key(KeyCode key, bool down)
        {
            Input.SetKey(key, down);
            if (down) m_keys.Add(key);
        }

        public void Button(string name, bool down)
        {
            ZInput.SetButton(name, down);
            if (down) m_buttons.Add(name);
        }

        public void Frames(int count) => Host.Frames(count);

        public void Dispose()
        {
            foreach (KeyCode key in m_keys) Input.SetKey(key, false);
            foreach (string button in m_buttons) ZInput.SetButton(button, false);
            if (Player.GetDoodadController() != null) Player.StopDoodadControl();
            foreach (GameObject go in m_made)
                if (go != null) Object.Destroy(go);
            Host.Frames(1);
        }

        private static void Assert(bool ok, string what)
        {
            if (!ok) throw new InvalidOperationException(what);
        }
    }
}

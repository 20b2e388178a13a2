// Stand-in for the game: starting a world with its networking, its content as prefabs, and a local player.
using UnityEngine;

public static class StandInGame
{
    // Where the prefabs are kept: an inactive object, so nothing under it wakes or updates, while
    // a copy made from one of them is a live object.
    public static GameObject s_prefabRoot;

    public static void Start()
    {
        if (ZNet.instance != null) return;

        new ZDOMan(1L + new System.Random().Next(1, int.MaxValue));
        new ZRoutedRpc();

        s_prefabRoot = new GameObject("_StandInPrefabs");
        s_prefabRoot.SetActive(false);

        var costs = new System.Collections.Generic.List<GameObject>();
        GameObject saddle = MakeItem("SaddleLox", "$item_saddle_lox", ItemDrop.ItemData.ItemType.None, 1, 20f, new Color(0.45f, 0.3f, 0.15f));
        GameObject[] gems =
        {
            MakeItem("Crystal", "$item_crystal", ItemDrop.ItemData.ItemType.Material, 50, 1f, new Color(0.7f, 0.8f, 1f)),
            MakeItem("Ruby", "$item_ruby", ItemDrop.ItemData.ItemType.Material, 50, 0.1f, new Color(0.8f, 0.1f, 0.15f)),
            MakeItem("AmberPearl", "$item_amberpearl", ItemDrop.ItemData.ItemType.Material, 50, 0.1f, new Color(0.95f, 0.75f, 0.4f)),
            MakeItem("Amber", "$item_amber", ItemDrop.ItemData.ItemType.Material, 50, 0.1f, new Color(0.9f, 0.55f, 0.1f)),
        };
        // What the plug-in's default recipes cost.
        foreach (string material in new[] { "LeatherScraps", "DeerHide", "BronzeNails", "Copper" })
            costs.Add(MakeItem(material, "$item_" + material.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, 50, 0.5f, Color.white));
        GameObject bite = MakeLoxBite();
        GameObject lox = MakeLox(saddle, bite);
        GameObject young = MakeYoungLox(lox);
        GameObject[] trollWeapons =
        {
            MakeWeapon("troll_punch", 2f, 50f),
            MakeWeapon("troll_log_swing_h", 2f, 70f),
            MakeWeapon("troll_log_swing_v", 4f, 90f),
        };
        GameObject troll = MakeTroll(trollWeapons[0]);
        GameObject log = MakeLog();
        GameObject stand = MakePiece("itemstand", "$piece_itemstand");
        stand.AddComponent<ItemStand>();
        GameObject chest = MakePiece("piece_chest_wood", "$piece_chest_wood");
        Container box = chest.AddComponent<Container>();
        box.m_name = "$piece_chest_wood";
        box.m_width = 5;
        box.m_height = 2;
        box.m_bkg = MakeSprite();

        // The scene's managers wake once their lists are filled, so ZNetScene.Awake sees every prefab.
        GameObject main = new GameObject("_NetScene");
        main.SetActive(false);
        main.AddComponent<ZNet>();
        ObjectDB db = main.AddComponent<ObjectDB>();
        ZNetScene scene = main.AddComponent<ZNetScene>();
        db.m_items.Add(saddle);
        db.m_items.AddRange(gems);
        db.m_items.AddRange(costs);
        db.m_items.Add(bite);
        db.m_items.AddRange(trollWeapons);
        scene.m_prefabs.AddRange(db.m_items);
        scene.m_prefabs.Add(lox);
        scene.m_prefabs.Add(young);
        scene.m_prefabs.Add(troll);
        scene.m_prefabs.Add(log);
        scene.m_prefabs.Add(stand);
        scene.m_prefabs.Add(chest);
        main.SetActive(true);
        foreach (GameObject prefab in scene.m_prefabs)
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;

        new GameObject("_InventoryGui").AddComponent<InventoryGui>();

        // The world, its camera and its HUD. Game.Start runs on the first frame, after the plug-ins woke.
        GameObject world = new GameObject("_Game");
        world.AddComponent<Game>();
        world.AddComponent<ZoneSystem>();
        world.AddComponent<EnvMan>();
        world.AddComponent<Pathfinding>();
        new GameObject("_GameCamera").AddComponent<GameCamera>().gameObject.AddComponent<Camera>();
        GameObject hud = new GameObject("_Hud");
        hud.AddComponent<Hud>();
        hud.AddComponent<EnemyHud>();
        hud.AddComponent<MessageHud>();
        hud.AddComponent<KeyHints>();
        hud.AddComponent<TextInput>();
        hud.AddComponent<Chat>();

        GameObject me = new GameObject("Player");
        me.layer = LayerMask.NameToLayer("character");
        me.AddComponent<ZNetView>();
        me.AddComponent<Rigidbody>();
        me.AddComponent<CapsuleCollider>();
        Player player = me.AddComponent<Player>();
        player.m_head = Child(me, "Head", new Vector3(0f, 1.6f, 0f)).transform;   // its head bone, which tips with it
        Player.m_localPlayer = player;
    }

    private static GameObject Prefab(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_prefabRoot.transform, false);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 at)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        return go;
    }

    private static Material MakeMaterial(string name, string shader)
    {
        Material material = new Material(Shader.Find(shader));
        material.name = name;
        return material;
    }

    private static Sprite MakeSprite()
    {
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "icon" };
        return Sprite.Create(texture, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
    }

    // A visible part: a box mesh, skinned to the bones when given, and the same box to hit.
    private static void Look(GameObject parent, string name, Vector3 at, Vector3 size, Material material, Transform[] bones = null)
    {
        GameObject part = Child(parent, name, at);
        Mesh box = new Mesh { name = name };
        var corners = new System.Collections.Generic.List<Vector3>();
        for (int i = 0; i < 8; i++)
            corners.Add(Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
        box.SetVertices(corners);
        box.RecalculateBounds();
        if (bones != null)
        {
            SkinnedMeshRenderer skin = part.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = box;
            skin.bones = bones;
            skin.sharedMaterial = material;
        }
        else
        {
            part.AddComponent<MeshFilter>().sharedMesh = box;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        part.AddComponent<BoxCollider>().size = size;
    }

    // An item in the world: ZNetView, body, ItemDrop, and its look under "attach".
    private static GameObject MakeItem(string name, string token, ItemDrop.ItemData.ItemType type, int stack, float weight, Color colour)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncTransform>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = token;
        shared.m_description = token + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_weight = weight;
        shared.m_icons = new[] { MakeSprite() };
        drop.m_itemData.m_dropPrefab = go;
        Material material = MakeMaterial(name.ToLowerInvariant() + "_mat", "Standard");
        material.SetColor("_Color", colour);
        Look(Child(go, "attach", Vector3.zero), "model", Vector3.zero, new Vector3(0.3f, 0.2f, 0.3f), material);
        // Things lying about are on the items' layer, where creatures look for food.
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = LayerMask.NameToLayer("item");
        return go;
    }

    // The lox's bite: the weapon its AI attacks with.
    private static GameObject MakeLoxBite()
    {
        GameObject go = Prefab("lox_bite");
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "lox_bite";
        shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        shared.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "attack_bite" };
        shared.m_damages.m_blunt = 40f;
        shared.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
        shared.m_aiAttackRange = 3f;
        shared.m_aiAttackInterval = 2f;
        shared.m_aiWhenWalking = true;
        shared.m_aiWhenFlying = false;
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    // A piece to build: ZNetView, Piece, wear, and a wooden look.
    private static GameObject MakePiece(string name, string token)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        go.AddComponent<WearNTear>();
        Look(go, "model", new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 1f), MakeMaterial("wood_mat", "Custom/Piece"));
        return go;
    }

    // A creature's body: networked, moved and animated, in a standing capsule of the given radius and height.
    private static GameObject MakeBody(string name, float radius, float height)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<ZSyncAnimation>();
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.radius = radius;
        body.height = height;
        body.center = new Vector3(0f, height / 2f, 0f);
        return go;
    }

    // A tameable, rideable beast: a humanoid with a monster's mind, a saddle kept hidden on its back
    // until one is put on, and a chain of named bones.
    private static GameObject MakeLox(GameObject saddleItem, GameObject bite)
    {
        GameObject go = MakeBody("Lox", 1.2f, 3.5f);

        Material skin = MakeMaterial("lox_mat", "Standard");
        GameObject visual = Child(go, "Visual", Vector3.zero);
        GameObject armature = Child(visual, "Armature", Vector3.zero);
        GameObject root = Child(armature, "Root", Vector3.zero);
        GameObject hips = Child(root, "Hips", new Vector3(0f, 2f, -1f));
        GameObject spine = Child(hips, "Spine", new Vector3(0f, 0.2f, 0.6f));
        GameObject spine1 = Child(spine, "Spine1", new Vector3(0f, 0.1f, 0.6f));
        GameObject neck = Child(spine1, "Neck", new Vector3(0f, 0.2f, 0.7f));
        GameObject neck1 = Child(neck, "Neck1", new Vector3(0f, 0.1f, 0.4f));
        GameObject head = Child(neck1, "Head", new Vector3(0f, -0.1f, 0.4f));
        GameObject tail = Child(hips, "Tail", new Vector3(0f, 0f, -0.5f));
        Transform[] bones = { hips.transform, spine.transform, spine1.transform, neck.transform, neck1.transform, head.transform, tail.transform };
        Look(visual, "body", new Vector3(0f, 1.8f, 0f), new Vector3(2.2f, 2f, 3.8f), skin, bones);
        Look(head, "head_model", Vector3.zero, new Vector3(0.8f, 0.8f, 1f), skin);

        GameObject saddle = Child(spine1, "Saddle", new Vector3(0f, 0.4f, 0f));
        saddle.SetActive(false);
        Look(saddle, "saddle_model", Vector3.zero, new Vector3(1.4f, 0.3f, 1.4f), MakeMaterial("saddle_mat", "Standard"));
        GameObject attach = Child(saddle, "attach", new Vector3(0f, 0.3f, 0f));
        Sadle sadle = saddle.AddComponent<Sadle>();
        sadle.m_hoverText = "$hud_saddle";
        sadle.m_attachPoint = attach.transform;
        sadle.m_detachOffset = new Vector3(0f, 0.5f, -2f);
        sadle.m_maxUseRange = 10f;
        sadle.m_maxStamina = 240f;
        sadle.m_runStaminaDrain = 1f;
        sadle.m_swimStaminaDrain = 5f;
        sadle.m_staminaRegen = 0.2f;
        sadle.m_staminaRegenHungry = 0.1f;
        sadle.m_mountIcon = MakeSprite();

        Humanoid humanoid = go.AddComponent<Humanoid>();
        humanoid.m_name = "$enemy_lox";
        humanoid.m_group = "lox";
        humanoid.m_health = 1000f;
        humanoid.m_defaultItems = new[] { bite };
        go.AddComponent<MonsterAI>();
        // Its looks with one star and with two: its colours shifted a little, then a little more.
        LevelEffects levels = go.AddComponent<LevelEffects>();
        levels.m_levelSetups.Add(new LevelEffects.LevelSetup { m_hue = 0.05f, m_saturation = 0.1f, m_value = 0.1f });
        levels.m_levelSetups.Add(new LevelEffects.LevelSetup { m_hue = 0.1f, m_saturation = 0.2f, m_value = 0.2f });
        Tameable tameable = go.AddComponent<Tameable>();
        tameable.m_saddle = sadle;
        tameable.m_saddleItem = saddleItem.GetComponent<ItemDrop>();
        tameable.m_dropSaddleOnDeath = true;
        tameable.m_tamingTime = 1800f;
        // Creatures are on the characters' layer, as players are.
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = LayerMask.NameToLayer("character");
        return go;
    }

    // A young lox: a small tameable beast with a monster's mind that grows up into a lox.
    private static GameObject MakeYoungLox(GameObject lox)
    {
        GameObject go = MakeBody("YoungLox", 0.6f, 1.8f);
        GameObject visual = Child(go, "Visual", Vector3.zero);
        Look(visual, "body", new Vector3(0f, 0.9f, 0f), new Vector3(1.1f, 1f, 1.9f), MakeMaterial("lox_mat", "Standard"));

        Humanoid humanoid = go.AddComponent<Humanoid>();
        humanoid.m_name = "$enemy_lox";
        humanoid.m_group = "lox";   // the kind it grows into
        humanoid.m_health = 200f;
        go.AddComponent<MonsterAI>();
        go.AddComponent<Tameable>();
        go.AddComponent<Growup>().m_grownPrefab = lox;
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = LayerMask.NameToLayer("character");
        return go;
    }

    // A creature's melee weapon: hits enemies in front of it every interval seconds.
    private static GameObject MakeWeapon(string name, float interval, float blunt)
    {
        GameObject go = Prefab(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = name;
        shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        shared.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "attack" };
        shared.m_damages.m_blunt = blunt;
        shared.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
        shared.m_aiAttackRange = 3f;
        shared.m_aiAttackInterval = interval;
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    // A troll: a tameable humanoid with a monster's mind that punches, standing upright on a chain of named
    // bones up its back; no saddle of its own.
    private static GameObject MakeTroll(GameObject punch)
    {
        GameObject go = MakeBody("Troll", 0.6f, 4.5f);
        GameObject visual = Child(go, "Visual", Vector3.zero);
        GameObject hips = Child(Child(Child(visual, "Armature", Vector3.zero), "Root", Vector3.zero), "Hips", new Vector3(0f, 2.2f, -0.3f));
        GameObject spine = Child(hips, "Spine", new Vector3(0f, 0.5f, 0f));
        GameObject spine1 = Child(spine, "Spine1", new Vector3(0f, 0.6f, 0f));
        GameObject neck = Child(spine1, "Neck", new Vector3(0f, 0.6f, 0.1f));
        GameObject head = Child(neck, "Head", new Vector3(0f, 0.3f, 0.1f));
        Transform[] bones = { hips.transform, spine.transform, spine1.transform, neck.transform, head.transform };
        Look(visual, "body", new Vector3(0f, 2.25f, 0f), new Vector3(1.2f, 4.5f, 1f), MakeMaterial("troll_mat", "Standard"), bones);

        Humanoid humanoid = go.AddComponent<Humanoid>();
        humanoid.m_name = "$enemy_troll";
        humanoid.m_group = "troll";
        humanoid.m_faction = Character.Faction.ForestMonsters;
        humanoid.m_health = 600f;
        humanoid.m_defaultItems = new[] { punch };
        go.AddComponent<MonsterAI>();
        go.AddComponent<Tameable>();
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = LayerMask.NameToLayer("character");
        return go;
    }

    // A felled log lying in the world, as a ridden troll picks it up.
    private static GameObject MakeLog()
    {
        GameObject go = Prefab("Log");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<TreeLog>();
        Look(go, "model", Vector3.zero, new Vector3(1f, 1f, 3f), MakeMaterial("log_mat", "Standard"));
        return go;
    }
}

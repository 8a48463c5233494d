/*
 * Tests the add-on's body hiding and thermal-belt visuals against the shared game fixture. Body
 * hiding reads a config entry that maps item prefab names to bone indices. While such items are
 * equipped, the player shows a copy of the body mesh without the triangles weighted to those
 * bones; the tests build meshes whose triangle t is easy to trace and read back which triangles
 * remain. The belt tests check what the local owner writes to its ZDO (a visible flag and a
 * detonator count) and how a remote player's visual follows those values. Each test records its
 * items and remotes so Dispose can undo them and put back the body meshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using ItemType = ItemDrop.ItemData.ItemType;
using Belt = Cytanix.ThermalBeltVisualSystem;

namespace Cytanix.Tests;

/// <summary>
/// The xUnit collection keeps these tests from running in parallel with other tests that share the
/// game fixture.
/// </summary>
[Collection("Game")]
public class ArmourTests : IDisposable
{
    private const string Bomb = "STA_ThermalDetonator";
    private readonly GameFixture _game;
    private readonly List<Player> _remotes = new List<Player>();
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
    private readonly Mesh[] _bodies;
    /// <summary>
    /// The models' meshes are captured before any test replaces them, so Dispose can put them back.
    /// </summary>
    public ArmourTests(GameFixture game) { _game = game; _bodies = Vis.m_models.Select(m => m.m_mesh).ToArray(); }

    private Player Local => _game.LocalPlayer;
    private VisEquipment Vis => Local.m_visEquipment;
    /// <summary>
    /// Throws if the plugin has no such entry, so a missing entry fails the test instead of
    /// yielding null.
    /// </summary>
    private ConfigEntry<string> Bones => _game.Plugin.Config.TryGetEntry("3 - Body Hiding", "Hidden Body Bones", out ConfigEntry<string> e) ? e : throw new KeyNotFoundException();
    private static int Hash(string name) => name.GetStableHashCode();
    /// <summary>
    /// Searches inactive objects too, since hidden detonators and belts must still be found.
    /// </summary>
    private static Transform Child(Component root, string name) => root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    /// <summary>An item (equipped through the game); carried items go into the local player's inventory.</summary>
    private ItemDrop.ItemData Item(string prefab, ItemType type, bool carried = false, int stack = 1)
    {
        GameObject go = ObjectDB.instance.GetItemPrefab(prefab) ?? HostLoop.MakePrefab(new GameObject(prefab));
        // m_shared = { ... } is a nested initializer: it sets the type on the ItemData's existing
        // shared data rather than assigning new shared data.
        ItemDrop.ItemData item = new ItemDrop.ItemData { m_dropPrefab = go, m_stack = stack, m_shared = { m_itemType = type } };
        // Every item is recorded, carried or not, so Dispose unequips it and removes it from the
        // inventory.
        _items.Add(item);
        if (carried) Local.GetInventory().AddItem(item);
        return item;
    }

    /// <summary>What the belt add-on's art holds: the belt item (its visual with belt_base and three detonators) and the detonator item, in the object database.</summary>
    private static GameObject RegisterBelt()
    {
        // The belt prefab carries a network view, item drop, rigidbody and colliders, so the
        // visual test can check that its runtime copy loses or disables them.
        GameObject belt = new GameObject(Belt.BeltVisualPrefabName, typeof(ItemDrop), typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider));
        GameObject parts = new GameObject("belt_base", typeof(BoxCollider));
        parts.transform.SetParent(belt.transform, false);
        for (int i = 1; i <= 3; i++) new GameObject("ThermalDetonator" + i).transform.SetParent(parts.transform, false);
        GameObject bomb = new GameObject(Bomb, typeof(ItemDrop));
        new GameObject("attach").transform.SetParent(bomb.transform, false);
        // After the two prefabs are added, the object database is woken again so it takes in the
        // new items, as Dispose also does after removing them.
        ObjectDB.instance.m_items.AddRange(new[] { HostLoop.MakePrefab(belt), HostLoop.MakePrefab(bomb) });
        GameFixture.WakeObjectDB();
        return belt;
    }

    private Player Remote()
    {
        // A further player built from the game's player prefab; SetZdo writes its ZDO directly, as
        // a replicated value would arrive.
        Player remote = Object.Instantiate(Game.instance.m_playerPrefab).GetComponent<Player>();
        _remotes.Add(remote);
        return remote;
    }

    private static (int visible, int count) Zdo(Player p) => (p.m_nview.GetZDO().GetInt(Belt.BeltVisibleHash), p.m_nview.GetZDO().GetInt(Belt.BombCountHash));

    /// <summary>What the belt's owner replicates, as a remote player's ZDO receives it.</summary>
    private static void SetZdo(Player p, int visible, int count)
    {
        p.m_nview.GetZDO().Set(Belt.BeltVisibleHash, visible);
        p.m_nview.GetZDO().Set(Belt.BombCountHash, count);
        // Twelve frames give the remote's visual time to react before the caller asserts.
        HostLoop.Steps(12);
    }

    /// <summary>
    /// Reads activeSelf rather than activeInHierarchy, so each detonator's own state is seen even
    /// while the whole belt is hidden.
    /// </summary>
    private static bool[] Shown(Transform belt) => Enumerable.Range(1, 3).Select(i => Child(belt, "ThermalDetonator" + i).gameObject.activeSelf).ToArray();

    /// <summary>A body mesh as art holds it: triangle t's first vertex has weight <paramref name="first"/>[t], the other two bone 1;
    /// the first half of the triangles in sub-mesh 0, the rest in sub-mesh 1.</summary>
    private static Mesh Body(params BoneWeight[] first)
    {
        Mesh mesh = new Mesh { name = "body", subMeshCount = 2 };
        BoneWeight one = new BoneWeight { boneIndex0 = 1, weight0 = 1f };
        // Vertex 3t carries the given weight and vertices 3t+1 and 3t+2 carry bone 1, which no
        // test hides, so whether triangle t disappears depends only on its first vertex.
        mesh.boneWeights = first.SelectMany(w => new[] { w, one, one }).ToArray();
        // With six weights, half is 6 / 2 * 3 = 9, so sub-mesh 0 holds vertices 0..8 (triangles
        // 0-2) and sub-mesh 1 holds 9..17 (triangles 3-5); with two weights, one triangle goes in
        // each sub-mesh.
        int half = first.Length / 2 * 3;
        mesh.SetTriangles(Enumerable.Range(0, half).ToList(), 0);
        mesh.SetTriangles(Enumerable.Range(half, first.Length * 3 - half).ToList(), 1);
        return mesh;
    }

    private static BoneWeight W(int bone, float weight, int bone1 = 0, float weight1 = 0f) => new BoneWeight { boneIndex0 = bone, weight0 = weight, boneIndex1 = bone1, weight1 = weight1 };

    /// <summary>0: bone 5; 1: bone 5 at 0.5 beside 0.5 (1.0 of the largest, 0.5 of the sum); 2: bone 5 at 0.4 beside 0.6 (0.67); 3: bone 7; 4: no weight; 5: bone 2.</summary>
    private static Mesh StandardBody() => Body(W(5, 1f), W(5, 0.5f, 6, 0.5f), W(5, 0.4f, 6, 0.6f), W(7, 1f), W(0, 0f), W(2, 1f));

    /// <summary>The triangles a mesh keeps, by number, over all its sub-meshes.</summary>
    private static int[] Kept(Mesh mesh) => Enumerable.Range(0, mesh.subMeshCount).SelectMany(s => mesh.GetTriangles(s).Where((_, i) => i % 3 == 0)).Select(v => v / 3).ToArray();

    public void Dispose()
    {
        foreach (ItemDrop.ItemData item in _items)
        {
            Local.UnequipItem(item);
            Local.GetInventory().GetAllItems().Remove(item);
        }
        // Emptying the bone list and then stepping 15 frames lets the add-on restore the body
        // before the original meshes are written back.
        Bones.Value = "";
        HostLoop.Steps(15);
        for (int i = 0; i < _bodies.Length; i++) Vis.m_models[i].m_mesh = _bodies[i];
        Vis.m_modelIndex = 0;
        Vis.SetBackEquipped(0, 0);
        // The object database is woken again only if a belt or detonator prefab was actually
        // removed.
        if (ObjectDB.instance.m_items.RemoveAll(i => i.name == Belt.BeltVisualPrefabName || i.name == Bomb) > 0) GameFixture.WakeObjectDB();
        foreach (Player remote in _remotes) Object.Destroy(remote.gameObject);
        // One frame passes so the destroyed remotes are gone before the next test.
        HostLoop.Step();
    }

    [Fact]
    public void BodyHiding_ItemHidesTheTrianglesOfItsBones_UnequipRestores_SameSetNoWork_ModelChangePrunedAgain()
    {
        // The chest and the cape hide the same bone, so the cape adds nothing; the helm also hides
        // bone 7.
        Bones.Value = "STA_Chest=5; STA_Cape=5; STA_Helm=7,5";
        Mesh body = StandardBody();
        Vis.m_models[0].m_mesh = body;
        ItemDrop.ItemData chest = Item("STA_Chest", ItemType.Chest);
        Assert.True(Local.EquipItem(chest));
        HostLoop.Step();
        Mesh shown = Vis.m_bodyModel.sharedMesh;
        // Bone 5 hides triangle 0 (its only weight) and triangle 1 (0.5, tied for the largest). It
        // keeps triangle 2, where bone 5's 0.4 is only 0.67 of the largest weight, 0.6. The mesh
        // shown is a copy that keeps the body's name.
        Assert.Equal(new[] { 2, 3, 4, 5 }, Kept(shown));
        Assert.Equal("body", shown.name);

        Assert.True(Local.EquipItem(Item("STA_Cape", ItemType.Shoulder)));
        HostLoop.Step();
        // The hidden set is unchanged, so the existing copy is kept rather than rebuilt.
        Assert.Same(shown, Vis.m_bodyModel.sharedMesh);

        ItemDrop.ItemData helm = Item("STA_Helm", ItemType.Helmet);
        Assert.True(Local.EquipItem(helm));
        HostLoop.Step();
        Assert.Equal(new[] { 2, 4, 5 }, Kept(Vis.m_bodyModel.sharedMesh));
        // Bones 7 and 5 replace the old copy and destroy it; a destroyed object compares equal to
        // null.
        Assert.True(shown == null);

        Local.UnequipItem(helm);
        // _items[1] is the cape.
        Local.UnequipItem(_items[1]);
        Local.UnequipItem(chest);
        HostLoop.Step();
        Assert.Same(body, Vis.m_bodyModel.sharedMesh);
        // The original body is shown again, and all six of its triangles are still there.
        Assert.Equal(Enumerable.Range(0, 6), Kept(body));

        Assert.True(Local.EquipItem(chest));
        Mesh female = StandardBody();
        Vis.m_models[1].m_mesh = female;
        Vis.m_modelIndex = 1;
        HostLoop.Steps(2);
        // After the model index switches, a pruned copy of the new model's mesh is shown within
        // two frames.
        Assert.NotSame(female, Vis.m_bodyModel.sharedMesh);
        Assert.Equal(new[] { 2, 3, 4, 5 }, Kept(Vis.m_bodyModel.sharedMesh));
    }

    [Fact]
    public void BoneTable_ReadFromTheEntryAndAgainOnChange_BadEntriesLoggedAndSkipped()
    {
        int mark = _game.LogMark();
        // Entries are split on ';' and on newlines. The first entry, with spaces and a trailing
        // comma, draws no warning. 'broken' (no '='), 'STA_C=x' (no number) and '=4' (no name)
        // give the three warnings, and the later STA_A=6 replaces STA_A's earlier bones.
        Bones.Value = " STA_A = 1, 2, ;STA_B=3\nbroken; STA_C=x;=4;STA_A=6";
        // & rather than && runs both lookups, so a and b are both assigned for the next line.
        Assert.True(StarWarsBodyHiding.TryGetBones(Hash("STA_A"), out int[] a) & StarWarsBodyHiding.TryGetBones(Hash("STA_B"), out int[] b));
        Assert.Equal("6|3", string.Join(",", a) + "|" + string.Join(",", b));
        Assert.False(StarWarsBodyHiding.TryGetBones(Hash("STA_C"), out _));
        Assert.Equal(3, _game.LogSince(mark).Count(l => l.StartsWith("Warning") && l.Contains("[BodyHiding] Skipped entry")));

        // A new value replaces the whole table, so STA_A is gone.
        Bones.Value = "STA_B=9";
        Assert.False(StarWarsBodyHiding.TryGetBones(Hash("STA_A"), out _));
        Assert.True(StarWarsBodyHiding.TryGetBones(Hash("STA_B"), out b) && b.SequenceEqual(new[] { 9 }));
    }

    [Fact]
    public void BodyHiding_AMeshTheGameSwapsInIsPrunedAndRestored_AnUnreadableMeshIsLeftAlone()
    {
        Bones.Value = "STA_Chest=5";
        Vis.m_models[0].m_mesh = StandardBody();
        ItemDrop.ItemData chest = Item("STA_Chest", ItemType.Chest);
        Assert.True(Local.EquipItem(chest));
        Mesh swapped = Body(W(5, 1f), W(2, 1f));
        Vis.m_models[0].m_mesh = swapped;
        // The model's mesh is replaced after equipping; two frames later the new mesh is pruned:
        // bone 5 hides triangle 0, and triangle 1 (bone 2) stays.
        HostLoop.Steps(2);
        Assert.Equal(new[] { 1 }, Kept(Vis.m_bodyModel.sharedMesh));
        Local.UnequipItem(chest);
        // Unequipping leaves the swapped-in mesh in the model slot.
        Assert.Same(swapped, Vis.m_models[0].m_mesh);

        Mesh locked = StandardBody();
        // A mesh marked unreadable is shown as it is, without pruning.
        HostLoop.SetMeshReadable(locked, false);
        Vis.m_models[0].m_mesh = locked;
        Assert.True(Local.EquipItem(chest));
        HostLoop.Step();
        Assert.Same(locked, Vis.m_bodyModel.sharedMesh);
    }

    [Fact]
    public void BeltOwner_ZdoSaysVisible_CountsDetonatorsCarriedNotHeld_AtMostThree()
    {
        ItemDrop.ItemData belt = Item(Belt.BeltVisualPrefabName, ItemType.Utility, carried: true);
        ItemDrop.ItemData held = Item(Bomb, ItemType.OneHandedWeapon, carried: true, stack: 2);
        // This zero-stack item is known only by its display name; it is recorded in _items so
        // Dispose removes it.
        Local.GetInventory().AddItem(new ItemDrop.ItemData { m_stack = 0, m_shared = { m_name = "$item_STA_ThermalDetonator" } });
        _items.Add(Local.GetInventory().GetAllItems().Last());
        Assert.True(Local.EquipItem(held));
        HostLoop.Steps(15);
        // Without the belt equipped, the owner writes visible 0 and count 0.
        Assert.Equal((0, 0), Zdo(Local));

        Assert.True(Local.EquipItem(belt));
        HostLoop.Steps(15);
        // With the belt on the count is 2; adding a stack of 5 below raises it only to 3, the cap.
        Assert.Equal((1, 2), Zdo(Local));
        Item(Bomb, ItemType.OneHandedWeapon, carried: true, stack: 5);
        HostLoop.Steps(15);
        Assert.Equal((1, 3), Zdo(Local));

        Local.UnequipItem(belt);
        HostLoop.Steps(15);
        Assert.Equal((0, 0), Zdo(Local));
    }

    [Fact]
    public void BeltVisual_ShownUnderTheVisualWithTheCount_Stripped_HiddenWhenNotVisible()
    {
        GameObject prefab = RegisterBelt();
        Player remote = Remote();
        SetZdo(remote, 1, 2);
        // The remote gets an instance named after the prefab plus "_runtime", placed under its
        // visual.
        Transform belt = remote.m_visual.transform.Find(Belt.BeltVisualPrefabName + "_runtime");
        Assert.True(belt.gameObject.activeInHierarchy);
        // A count of 2 shows the first two detonators.
        Assert.Equal(new[] { true, true, false }, Shown(belt));
        Assert.All(belt.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
        Assert.True(belt.GetComponent<Rigidbody>().isKinematic && !belt.GetComponent<Rigidbody>().useGravity);
        Assert.True(belt.GetComponentInChildren<ZNetView>(true) == null && belt.GetComponentInChildren<ItemDrop>(true) == null);
        // The prefab keeps its enabled collider and the ZNetView init flag ends false, so building
        // the instance changed neither.
        Assert.True(prefab.GetComponent<BoxCollider>().enabled && !ZNetView.m_forceDisableInit);

        SetZdo(remote, 1, 9);
        Assert.Equal(new[] { true, true, true }, Shown(belt));
        SetZdo(remote, 0, 9);
        // Visible 0 deactivates the belt itself; visible 1 then reactivates the same instance with
        // the new count.
        Assert.False(belt.gameObject.activeSelf);
        SetZdo(remote, 1, 1);
        Assert.True(belt.gameObject.activeSelf);
        Assert.Equal(new[] { true, false, false }, Shown(belt));
    }

    [Fact]
    public void BeltVisual_MissingPrefabLoggedOnce_AnAttachedBeltIsReused()
    {
        Player remote = Remote();
        int mark = _game.LogMark();
        SetZdo(remote, 1, 1);
        HostLoop.Steps(20);
        // The missing prefab gives exactly one warning across the 32 frames of SetZdo and
        // Steps(20).
        Assert.Single(_game.LogSince(mark), l => l.StartsWith("Warning") && l.Contains($"No encontre el prefab visual '{Belt.BeltVisualPrefabName}'"));

        // A belt with the expected child names is already attached under the remote's
        // Armature/Hips.
        GameObject armature = new GameObject("Armature"), hips = new GameObject("Hips"), attached = new GameObject("OtherBelt");
        armature.transform.SetParent(remote.m_visual.transform, false);
        hips.transform.SetParent(armature.transform, false);
        attached.transform.SetParent(hips.transform, false);
        foreach (string name in new[] { "belt_base", "ThermalDetonator1", "ThermalDetonator2", "ThermalDetonator3" })
            new GameObject(name).transform.SetParent(attached.transform, false);
        SetZdo(remote, 1, 2);
        Assert.Equal(new[] { true, true, false }, Shown(attached.transform));
        // That belt is driven instead, and no runtime copy is made.
        Assert.Null(Child(remote, Belt.BeltVisualPrefabName + "_runtime"));
        SetZdo(remote, 0, 2);
        Assert.False(attached.activeSelf);
        // Hiding deactivates only the belt, not its ancestors, and the belt is not moved out of
        // Hips.
        Assert.True(armature.activeSelf);
        SetZdo(remote, 1, 3);
        Assert.True(attached.activeSelf);
        Assert.Same(hips.transform, attached.transform.parent);
    }

    [Fact]
    public void StoredDetonators_HiddenWhileTheBeltIsVisible_ShownAfter_RemotesByTheirZdo()
    {
        RegisterBelt();
        ItemDrop.ItemData belt = Item(Belt.BeltVisualPrefabName, ItemType.Utility, carried: true);
        // A detonator hash in the left back slot gives a stored instance.
        Vis.SetBackEquipped(Hash(Bomb), 0);
        GameObject stored = Vis.m_leftBackItemInstance;
        Assert.True(stored.activeSelf);
        Assert.True(Local.EquipItem(belt));
        // Equipping the belt hides the stored detonator at once, without a frame step.
        Assert.False(stored.activeSelf);
        HostLoop.Steps(15);
        Local.UnequipItem(belt);
        // After unequipping, it stays hidden and is shown again only after the 15 frames that
        // follow.
        Assert.False(stored.activeSelf);
        HostLoop.Steps(15);
        Assert.True(stored.activeSelf);

        Player remote = Remote();
        SetZdo(remote, 1, 0);
        remote.m_visEquipment.SetBackEquipped(0, Hash(Bomb));
        GameObject remoteStored = remote.m_visEquipment.m_rightBackItemInstance;
        // The remote's right-back detonator is hidden because its ZDO says visible, even though
        // the count is 0.
        Assert.False(remoteStored.activeSelf);
        // Pointing the remote at the local player's network view, whose ZDO now says not visible,
        // shows the detonator after one frame.
        remote.m_visEquipment.m_nViewOverride = Local.m_nview;
        HostLoop.Step();
        Assert.True(remoteStored.activeSelf);
    }
}

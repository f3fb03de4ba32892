// Stand-in for the game's content: the five item prefabs that the mod clones and a local player
// with a skinned body, built in code. The prefabs lie under an inactive holder, so nothing on them runs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class GameContent
{
    /// <summary>
    /// Each bone with its parent's index and its offset from that parent.
    /// </summary>
    static readonly (string name, int parent, float x, float y, float z)[] skeleton =
    {
        ("Hips", -1, 0, 1, 0), ("Spine", 0, 0, .15f, 0), ("Spine1", 1, 0, .15f, 0), ("Spine2", 2, 0, .15f, 0), ("Neck", 3, 0, .15f, 0), ("Head", 4, 0, .1f, 0),
        ("LeftArm", 3, -.2f, .05f, 0), ("LeftForeArm", 6, -.28f, 0, 0), ("LeftHand", 7, -.25f, 0, 0),
        ("RightArm", 3, .2f, .05f, 0), ("RightForeArm", 9, .28f, 0, 0), ("RightHand", 10, .25f, 0, 0),
        ("LeftUpLeg", 0, -.1f, -.05f, 0), ("LeftLeg", 12, 0, -.45f, 0), ("LeftFoot", 13, 0, -.42f, 0),
        ("RightUpLeg", 0, .1f, -.05f, 0), ("RightLeg", 15, 0, -.45f, 0), ("RightFoot", 16, 0, -.42f, 0),
    };

    /// <summary>
    /// Builds the prefabs and the local player (Player.m_localPlayer); returns the prefabs.
    /// </summary>
    public static List<GameObject> Create()
    {
        var holder = new GameObject("GamePrefabs");
        holder.SetActive(false);
        var creature = new Shader("Custom/Creature", "_MainTex", "_Color", "_Metallic", "_Glossiness", "_Cull", "_TwoSidedNormals", "_MetalGloss", "_UseGlossmap", "_BumpScale", "_UseStyles", "_Style", "_UseStyleTex", "_Mode", "_ZWrite", "_Cutoff", "_SrcBlend", "_DstBlend");
        var skin = new Shader("Custom/Player", "_MainTex", "_Color", "_ChestTex", "_ChestMetal", "_LegsTex", "_LegsMetal", "_LegsBumpMap");

        ItemDrop.ItemData.SharedData Item(string name, ItemDrop.ItemData.ItemType type, float armor)
        {
            var shared = Child(holder, name).AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant(); shared.m_itemType = type; shared.m_armor = armor; shared.m_armorPerLevel = 2;
            shared.m_maxQuality = 4; shared.m_useDurability = true; shared.m_maxDurability = 1000; shared.m_durabilityPerLevel = 200;
            return shared;
        }
        void Skinned(string item, string mesh, Vector3 center, Vector3 size)
        {
            var attach = Child(holder.transform.Find(item).gameObject, "attach_skin");
            attach.AddComponent<LODGroup>();
            var bones = Skeleton(attach.transform);
            var renderer = Child(attach, mesh).AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = Box(mesh, center, size); renderer.sharedMaterial = new Material(creature) { name = mesh };
            renderer.bones = bones; renderer.rootBone = bones[0];
        }
        void Rigid(string item, string mesh, Vector3 center, Vector3 size)
        {
            var attach = Child(holder.transform.Find(item).gameObject, "attach");
            attach.AddComponent<LODGroup>();
            var part = Child(attach, mesh);
            part.AddComponent<MeshFilter>().sharedMesh = Box(mesh, center, size);
            part.AddComponent<MeshRenderer>().sharedMaterial = new Material(creature) { name = mesh };
        }

        Item("ArmorIronChest", ItemDrop.ItemData.ItemType.Chest, 20).m_armorMaterial = new Material(skin) { name = "IronChest_Body" };
        Skinned("ArmorIronChest", "IronChest", new Vector3(0, 1.3f, 0), new Vector3(.5f, .6f, .3f));
        Item("ArmorIronLegs", ItemDrop.ItemData.ItemType.Legs, 20).m_armorMaterial = new Material(skin) { name = "IronLegs_Body" };
        Skinned("ArmorIronLegs", "IronLegs", new Vector3(0, .5f, 0), new Vector3(.4f, 1, .3f));
        Item("HelmetIron", ItemDrop.ItemData.ItemType.Helmet, 20);
        Rigid("HelmetIron", "IronHelmet", new Vector3(0, .12f, 0), new Vector3(.24f, .22f, .27f));
        var shield = Item("ShieldBlackmetal", ItemDrop.ItemData.ItemType.Shield, 0);
        shield.m_blockPower = 90; shield.m_blockPowerPerLevel = 5; shield.m_deflectionForce = 50;
        Rigid("ShieldBlackmetal", "BlackmetalShield", new Vector3(0, 0, .02f), new Vector3(.6f, .6f, .04f));
        var cape = Item("CapeDeerHide", ItemDrop.ItemData.ItemType.Shoulder, 1);
        cape.m_setName = "leather"; cape.m_setSize = 3; cape.m_setStatusEffect = new StatusEffect { name = "SetEffect_Leather" };
        Skinned("CapeDeerHide", "DeerCape", new Vector3(0, 1.1f, -.15f), new Vector3(.5f, .8f, .05f));

        var player = new GameObject("Player");
        var visual = Child(player, "Visual");
        var body = Skeleton(visual.transform);
        var model = Child(visual, "body").AddComponent<SkinnedMeshRenderer>();
        model.sharedMesh = Box("body", new Vector3(0, .9f, 0), new Vector3(.5f, 1.8f, .3f)); model.sharedMaterial = new Material(skin) { name = "PlayerBody" };
        model.bones = Enumerable.Reverse(body).ToArray(); model.rootBone = body[0];
        var equipment = player.AddComponent<VisEquipment>();
        equipment.m_bodyModel = model;
        equipment.m_helmet = Array.Find(body, b => b.name == "Head"); equipment.m_leftHand = Array.Find(body, b => b.name == "LeftHand"); equipment.m_rightHand = Array.Find(body, b => b.name == "RightHand");
        Player.m_localPlayer = player.AddComponent<Player>();
        return holder.transform.Cast<Transform>().Select(t => t.gameObject).ToList();
    }

    static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    static Transform[] Skeleton(Transform root)
    {
        var bones = new Transform[skeleton.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            var (name, parent, x, y, z) = skeleton[i];
            bones[i] = Child(parent < 0 ? root.gameObject : bones[parent].gameObject, name).transform;
            bones[i].localPosition = new Vector3(x, y, z);
        }
        return bones;
    }

    static Mesh Box(string name, Vector3 center, Vector3 size)
    {
        var corners = Enumerable.Range(0, 8).Select(i => center + Vector3.Scale(size * .5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))).ToArray();
        var mesh = new Mesh { name = name, vertices = corners, triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 } };
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }
}

// Stand-in for the game's content, not the game's own: the prefabs that the plug-in looks up, built
// in code as plain prefabs under an inactive holder (no art: a blank placeholder Renderer where a
// renderer is needed), and the ZNetScene and ObjectDB that the game fills with them on entering a
// world. Build leaves both asleep, so that the content can still be changed; Wake wakes them.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds every prefab as a child of one inactive holder, so no Awake runs while Build adds
/// components and sets fields. It then lists the prefabs on a ZNetScene and an ObjectDB that are
/// also created inactive, and the saddle item is shared by both lists and the Lox's Tameable. Wake
/// activates the ObjectDB first and the ZNetScene second.
/// </summary>
public sealed class GameContent
{
    public ZNetScene Scene;
    public ObjectDB Db;

    public static GameContent Build()
    {
        GameObject holder = new GameObject("_GameContent");
        holder.SetActive(false);

        GameObject saddleLox = Item(holder, "SaddleLox", "Lox saddle");
        GameObject attach = Child(saddleLox, "attach");
        attach.AddComponent<Renderer>();
        attach.AddComponent<Collider>();
        attach.AddComponent<Rigidbody>();
        List<GameObject> items = new List<GameObject> { saddleLox };
        foreach (string itemName in new string[] { "Blueberries", "Honey", "RawMeat", "DeerMeat", "BronzeNails", "BjornHide", "FineWood" })
        {
            items.Add(Item(holder, itemName, itemName));
        }

        GameObject workbench = Child(holder, "piece_workbench");
        workbench.AddComponent<CraftingStation>();

        GameObject bjorn = Creature<Humanoid>(holder, "Bjorn", "Bear");
        bjorn.AddComponent<Rigidbody>();
        bjorn.AddComponent<CharacterDrop>();
        GameObject visual = Child(bjorn, "Visual");
        visual.AddComponent<Renderer>();
        Child(visual, "Spine_02").transform.localPosition = new Vector3(0f, 1.2f, 0.3f);
        Humanoid bear = bjorn.GetComponent<Humanoid>();
        bear.m_walkSpeed = 1f;
        bear.m_speed = 2f;
        bear.m_runSpeed = 8f;
        bear.m_defaultItems = new GameObject[] { Item(holder, "bjorn_attack_claw", "Claw"), Item(holder, "bjorn_attack_bite", "Bite") };

        GameObject lox = Creature<Character>(holder, "Lox", "Lox");
        GameObject loxSaddleObject = Child(lox, "Saddle");
        loxSaddleObject.SetActive(false);
        loxSaddleObject.AddComponent<Renderer>();
        loxSaddleObject.AddComponent<Collider>();
        Tameable loxTame = lox.AddComponent<Tameable>();
        loxTame.m_commandable = true;
        loxTame.m_saddleItem = saddleLox.GetComponent<ItemDrop>();
        loxTame.m_saddle = loxSaddleObject.AddComponent<Sadle>();
        lox.AddComponent<Procreation>();

        GameObject player = Child(holder, "Player");
        player.AddComponent<Player>().m_name = "Player";
        player.AddComponent<ZNetView>();

        GameContent content = new GameContent();
        content.Scene = Manager<ZNetScene>("_NetScene");
        content.Scene.m_prefabs.AddRange(new GameObject[] { bjorn, lox, player, workbench });
        content.Scene.m_prefabs.AddRange(items);
        content.Db = Manager<ObjectDB>("_ObjectDB");
        content.Db.m_items.AddRange(items);
        return content;
    }

    public void Wake()
    {
        Db.gameObject.SetActive(true);
        Scene.gameObject.SetActive(true);
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static GameObject Item(GameObject holder, string prefabName, string displayName)
    {
        GameObject item = Child(holder, prefabName);
        ItemDrop.ItemData.SharedData shared = item.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = displayName;
        shared.m_description = displayName + ".";
        return item;
    }

    private static GameObject Creature<T>(GameObject holder, string prefabName, string displayName) where T : Character
    {
        GameObject creature = Child(holder, prefabName);
        creature.AddComponent<T>().m_name = displayName;
        creature.AddComponent<MonsterAI>();
        creature.AddComponent<ZNetView>();
        return creature;
    }

    private static T Manager<T>(string name) where T : MonoBehaviour
    {
        GameObject manager = new GameObject(name);
        manager.SetActive(false);
        return manager.AddComponent<T>();
    }
}

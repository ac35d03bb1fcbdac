// Stand-in for the game's own types that the plug-in uses, in the global namespace as the game has
// them, not the game itself: only the fields and methods that the plug-in, the host example and the
// tests call, by the names and parameter names that the plug-in binds. No networking, AI, physics or
// animation: a ZDO is a plain local store, and every object is owned by this one peer.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    // Two djb2-style sums, one over the even and one over the odd characters, combined; the
    // plug-in's own fallback in GetValheimStableHash gives the same number.
    public static int GetStableHashCode(this string str)
    {
        int hash1 = 5381;
        int hash2 = hash1;
        for (int i = 0; i < str.Length; i += 2)
        {
            hash1 = ((hash1 << 5) + hash1) ^ str[i];
            if (i == str.Length - 1)
            {
                break;
            }

            hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
        }

        return hash1 + (hash2 * 1566083941);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public GameObject GetPrefab(string name)
    {
        GameObject prefab;
        return m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out prefab) ? prefab : null;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            m_itemByHash[item.name.GetStableHashCode()] = item;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        GameObject item;
        return m_itemByHash.TryGetValue(name.GetStableHashCode(), out item) ? item : null;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    // Each live object gets its own ZDO; a prefab, never woken, has none.
    private void Awake()
    {
        m_zdo = new ZDO();
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return IsValid();
    }
}

public class ZDO
{
    private Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

    public bool GetBool(string name, bool defaultValue)
    {
        bool value;
        return m_bools.TryGetValue(name, out value) ? value : defaultValue;
    }

    public void Set(string name, bool value)
    {
        m_bools[name] = value;
    }
}

public static class ZInput
{
    private static HashSet<string> s_buttonsDown = new HashSet<string>();

    public static bool GetButtonDown(string name)
    {
        return s_buttonsDown.Contains(name);
    }

    /// <summary>Stands in for the controls: the host example or a test presses or releases a button.</summary>
    public static void SetButtonDown(string name, bool down)
    {
        if (down)
        {
            s_buttonsDown.Add(name);
        }
        else
        {
            s_buttonsDown.Remove(name);
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        [Serializable]
        public class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public CraftingStation m_craftingStation;
    public int m_minStationLevel;
    public bool m_enabled;
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
    }
}

public class CraftingStation : MonoBehaviour
{
}

public class CharacterDrop : MonoBehaviour
{
}

public class Growup : MonoBehaviour
{
    public GameObject m_grownPrefab;
    public float m_growTime;
}

public class Procreation : MonoBehaviour
{
    public int m_maxCreatures;
    public float m_pregnancyChance;
    public float m_pregnancyDuration;
    public GameObject m_offspring;
}

public class MonsterAI : MonoBehaviour
{
    public List<ItemDrop> m_consumeItems;
    public float m_consumeRange;
    public float m_consumeSearchInterval;
    public float m_consumeSearchRange;
    public GameObject m_follow;
}

public class Character : MonoBehaviour
{
    public string m_name = string.Empty;
    public float m_walkSpeed;
    public float m_speed;
    public float m_runSpeed;
    public Vector3 m_moveDir;
    public bool m_run;
    public bool m_walk;
    protected Rigidbody m_body;
    private int m_level = 1;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
    }

    public int GetLevel()
    {
        return m_level;
    }

    public void SetLevel(int level)
    {
        m_level = level;
    }

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    public void SetRun(bool run)
    {
        m_run = run;
    }

    public void SetWalk(bool walk)
    {
        m_walk = walk;
    }

    public bool IsTamed()
    {
        ZNetView nview = GetComponent<ZNetView>();
        return nview != null && nview.IsValid() && nview.GetZDO().GetBool("tamed", false);
    }
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public ItemDrop.ItemData m_rightItem;
    private float m_attackEndTime;

    public bool InAttack()
    {
        return Time.time < m_attackEndTime;
    }

    // An attack is made with the right-hand item and lasts one second of game time.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || m_rightItem == null)
        {
            return false;
        }

        m_attackEndTime = Time.time + 1f;
        return true;
    }
}

public interface IDoodadController
{
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Vector3 m_lookDir = Vector3.forward;
    public bool m_attack;
    public bool m_secondaryAttack;
    public List<Recipe> m_knownRecipes = new List<Recipe>();
    private IDoodadController m_doodadController;

    // The player's controls for one frame: the attack inputs are taken, and a doodad the player
    // controls is steered along the player's look direction.
    public void SetControls(Vector3 movedir, bool attack, bool secondaryAttack, bool block, bool run, bool autoRun)
    {
        m_attack = attack;
        m_secondaryAttack = secondaryAttack;
        if (m_doodadController != null)
        {
            m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, block);
        }
    }

    // The player's per-frame update; the stand-in has nothing of its own to do here.
    private void Update()
    {
    }

    public IDoodadController GetDoodadController()
    {
        return m_doodadController;
    }

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
    }

    public void StopDoodadControl()
    {
        m_doodadController = null;
    }

    public void UpdateKnownRecipesList()
    {
        m_knownRecipes.Clear();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe.m_enabled && recipe.m_item != null)
            {
                m_knownRecipes.Add(recipe);
            }
        }
    }
}

public class Tameable : MonoBehaviour
{
    private const string HaveSaddleKey = "HaveSaddle";

    public bool m_commandable;
    public bool m_startsTamed;
    public float m_tamingTime;
    public float m_fedDuration;
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool HaveSaddle()
    {
        return m_saddle != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(HaveSaddleKey, false);
    }

    public bool HaveRider()
    {
        return m_saddle != null && m_saddle.GetUser() != null;
    }

    public string GetHoverText()
    {
        Character character = GetComponent<Character>();
        return character != null ? character.m_name : string.Empty;
    }

    // The game's use of a creature: a commandable one follows its user, or stops following.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        MonsterAI monsterAI = GetComponent<MonsterAI>();
        if (hold || !m_commandable || monsterAI == null)
        {
            return false;
        }

        monsterAI.m_follow = monsterAI.m_follow == user.gameObject ? null : user.gameObject;
        return true;
    }

    /// <summary>The game side's call of the saddle RPC, which the game routes to the owner.</summary>
    public void SetSaddle(bool enabled)
    {
        RPC_SetSaddle(0L, enabled);
    }

    private void RPC_SetSaddle(long sender, bool enabled)
    {
        if (m_nview == null || !m_nview.IsOwner())
        {
            return;
        }

        m_nview.GetZDO().Set(HaveSaddleKey, enabled);
    }
}

public class Sadle : MonoBehaviour, IDoodadController
{
    public string m_hoverText = string.Empty;
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public string m_attachAnimation = string.Empty;
    public Vector3 m_detachOffset;
    public Character m_character;
    public ZNetView m_nview;
    public Tameable m_tambable;
    public MonsterAI m_monsterAI;
    private bool m_haveValidUser;
    private Player m_user;

    // A saddle wakes with no rider.
    private void Awake()
    {
        m_user = null;
        m_haveValidUser = false;
    }

    public Character GetCharacter()
    {
        return m_character;
    }

    public Player GetUser()
    {
        return m_user != null && ReferenceEquals(m_user.GetDoodadController(), this) ? m_user : null;
    }

    // The rider's input steers the creature as given.
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (m_character == null)
        {
            return;
        }

        m_character.SetMoveDir(moveDir);
        m_character.SetRun(run || autoRun);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (hold || m_character == null || player == null || Vector3.Distance(user.transform.position, transform.position) > m_maxUseRange)
        {
            return false;
        }

        player.StartDoodadControl(this);
        m_user = player;
        m_haveValidUser = true;
        return true;
    }
}

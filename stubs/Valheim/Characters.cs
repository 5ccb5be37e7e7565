// Stand-in for the game Valheim: characters (Character, Humanoid, Player), hits and attacks, status
// effects, skills and the small creature parts (Tameable, MonsterAI, Sadle, Destructible, ...).
// Movement is a plain model: flat ground at y = 0, Physics.gravity on the Rigidbody, water below
// ZoneSystem.m_waterLevel. Add ZNetView to a GameObject before the Character.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public ZDOID m_attacker;

    public HitData() { }
    public HitData(float damage) => m_damage.m_damage = damage;
    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker) =>
        m_attacker = attacker != null && attacker.m_nview != null && attacker.m_nview.IsValid() ? attacker.m_nview.GetZDO().m_uid : ZDOID.None;

    public Character GetAttacker()
    {
        var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(m_attacker) : null;
        var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        return view != null ? view.GetComponent<Character>() : null;
    }
}

public class Character : MonoBehaviour
{
    public static int m_debugFlySpeed = 20;
    static readonly List<Character> s_characters = new();

    public string m_name = "";
    public float m_health = 10f;
    public float m_speed = 4f, m_walkSpeed = 1.6f, m_runSpeed = 7f, m_swimSpeed = 2f;
    public float m_jumpForce = 8f, m_jumpStaminaUsage = 10f, m_swimDepth = 1.5f;
    // Movement input: direction in world space, run or walk.
    public Vector3 m_moveDir;
    public bool m_run, m_walk;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public ZNetView m_nview;
    public bool m_groundContact;
    public float m_lastGroundTouch;
    public bool m_debugFly;
    protected SEMan m_seman;
    int m_level = 1;
    // Current health; below 0 means full.
    float m_hp = -1f;
    bool m_dead, m_tamed;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_body == null) m_body = GetComponent<Rigidbody>();
        if (m_collider == null) m_collider = GetComponent<CapsuleCollider>();
        m_seman = new SEMan(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void FixedUpdate()
    {
        if (m_dead) return;
        float dt = Time.fixedDeltaTime;
        m_seman.Update(dt);
        UpdateGroundContact(dt);
        if (IsDebugFlying()) UpdateDebugFly(dt);
        else if (InLiquidSwimDepth()) UpdateSwimming(dt);
        else UpdateWalking(dt);
    }

    // Counts the time since the ground was last touched.
    protected void UpdateGroundContact(float dt)
    {
        if (m_groundContact) m_lastGroundTouch = 0f;
        else m_lastGroundTouch += dt;
    }

    protected void UpdateDebugFly(float dt)
    {
        float speed = m_debugFlySpeed;
        float climb = m_debugFlySpeed;
        var velocity = m_moveDir * speed;
        velocity.y = ZInput.GetKey(KeyCode.Space, true) ? climb : ZInput.GetKey(KeyCode.LeftControl, true) ? -climb : 0f;
        transform.position += velocity * dt;
        if (m_body != null) m_body.velocity = velocity;
        m_groundContact = false;
    }

    protected void UpdateWalking(float dt)
    {
        float speed = m_walk || (this is Player player && player.IsEncumbered()) ? m_walkSpeed : m_run ? m_runSpeed : m_speed;
        var move = m_moveDir.normalized * speed;
        if (m_body == null) { transform.position += move * dt; m_groundContact = true; return; }
        if (m_body.isKinematic) return;
        var velocity = new Vector3(move.x, m_body.velocity.y, move.z);
        if (m_body.useGravity) velocity += Physics.gravity * dt;
        var position = transform.position + velocity * dt;
        // Without an enabled collider the character falls through the ground.
        m_groundContact = position.y <= 0f && (m_collider == null || m_collider.enabled);
        if (m_groundContact)
        {
            position.y = 0f;
            if (velocity.y < 0f) velocity.y = 0f;
        }
        transform.position = position;
        m_body.velocity = velocity;
    }

    protected void UpdateSwimming(float dt)
    {
        var velocity = m_moveDir.normalized * m_swimSpeed;
        velocity.y = 0f;
        transform.position += velocity * dt;
        if (m_body != null) m_body.velocity = velocity;
        m_groundContact = false;
    }

    public bool IsOnGround() => m_groundContact;

    public void Jump(bool force = false)
    {
        if (!force && (!IsOnGround() || !HaveStamina(m_jumpStaminaUsage))) return;
        UseStamina(m_jumpStaminaUsage);
        if (m_body != null) m_body.velocity = new Vector3(m_body.velocity.x, m_jumpForce, m_body.velocity.z);
        m_groundContact = false;
    }

    public bool InLiquidSwimDepth() =>
        ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel - m_swimDepth;
    public bool IsDebugFlying() => m_debugFly;
    public virtual bool InIntro() => false;
    public virtual bool InCutscene() => false;
    public virtual bool IsTeleporting() => false;
    public virtual bool IsAttached() => false;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;

    public virtual float GetMaxHealth() => m_health * m_level;
    public float GetHealth() => m_hp < 0f ? GetMaxHealth() : m_hp;
    public void Heal(float hp, bool showText = true) { if (!m_dead) m_hp = Mathf.Min(GetHealth() + hp, GetMaxHealth()); }

    public int GetLevel() => m_level;
    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, m_level);
        m_hp = -1f;
    }

    public bool IsTamed() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_tamed) : m_tamed;
    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public SEMan GetSEMan() => m_seman;
    public virtual Skills GetSkills() => null;

    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual bool HaveEitr(float amount = 0f) => false;
    public virtual void UseEitr(float eitr) { }

    public bool TryUseEitr(float eitrUse = 0f)
    {
        if (eitrUse <= 0f) return true;
        if (!HaveEitr(eitrUse)) return false;
        UseEitr(eitrUse);
        return true;
    }

    // A blocked hit does no damage; armor wears; the push moves the body; at 0 health the character dies.
    public void Damage(HitData hit)
    {
        // The hit is applied at once on this instance, without damage resistances. In the game,
        // Damage instead sends the hit by RPC to the owner of the character, which applies its
        // resistances.
        if (m_dead || hit == null) return;
        if (this is Humanoid humanoid && humanoid.BlockAttack(hit, hit.GetAttacker())) return;
        if (this is Player player)
        {
            if (player.InGodMode()) return;
            player.DamageArmorDurability(hit);
        }
        if (m_body != null && !m_body.isKinematic) m_body.velocity += hit.m_dir * hit.m_pushForce;
        m_hp = GetHealth() - hit.GetTotalDamage();
        if (m_hp > 0f) return;
        m_hp = 0f;
        m_dead = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        OnDeath();
    }

    public virtual void OnDeath()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem;
    public bool m_blocking;
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory(m_name, 8, 4);
    }

    protected virtual void Update()
    {
        foreach (var item in GetEquipped())
            if (item.m_shared.m_useDurability && item.m_shared.m_durabilityDrain > 0f) DrainEquipedItemDurability(item, Time.deltaTime);
    }

    public Inventory GetInventory() => m_inventory;
    IEnumerable<ItemDrop.ItemData> GetEquipped() =>
        new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }.Where(i => i != null);
    protected IEnumerable<ItemDrop.ItemData> GetArmor() => new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }.Where(i => i != null);

    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: Swap(ref m_leftItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: Swap(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Swap(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Helmet: Swap(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Swap(ref m_shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Bow
                or ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.Torch: Swap(ref m_rightItem, item); break;
            default: return false;
        }
        return true;
    }

    static void Swap(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
        item.m_equipped = true;
    }

    public void UnequipAllItems()
    {
        foreach (var item in GetEquipped()) item.m_equipped = false;
        m_rightItem = m_leftItem = m_chestItem = m_legItem = m_helmetItem = m_shoulderItem = null;
    }

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;

    // Attacks at once with the current weapon's attack (no animation).
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon?.m_shared.m_attack == null || IsDead()) return false;
        return weapon.m_shared.m_attack.Clone().Start(this, weapon);
    }

    // While blocking, the blocker takes the hit and wears.
    public bool BlockAttack(HitData hit, Character attacker)
    {
        var blocker = GetCurrentBlocker();
        // While blocking, every hit is stopped whole and no stamina is used. In the game, damage
        // above the block power still goes through, and each block costs stamina.
        if (!m_blocking || blocker == null) return false;
        if (blocker.m_shared.m_useDurability)
            blocker.m_durability = Mathf.Max(0f, blocker.m_durability - blocker.m_shared.m_useDurabilityDrain);
        return true;
    }

    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt) =>
        item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * dt);
}

public class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public float m_time, m_health;
    }

    public static Player m_localPlayer;
    public static bool m_debugMode;
    static readonly List<Player> s_players = new();

    public float m_maxCarryWeight = 300f;
    public float m_stamina = 100f, m_maxStamina = 100f, m_eitr, m_maxEitr;
    public bool m_noPlacementCost;
    // A hardcore death wipes the skills; otherwise they are lowered.
    public bool m_hardDeath;
    public GameObject m_tombstone;
    // The piece the tool in the right hand places on a left click.
    public GameObject m_buildPiece;
    public List<Food> m_foods = new();
    protected Skills m_skills;
    bool m_godMode, m_ghostMode, m_attached, m_sleeping, m_attachedToShip;
    Transform m_attachPoint;
    Sadle m_doodadController;
    int m_teleportFrame = -1;

    protected override void Awake()
    {
        base.Awake();
        m_foods = new List<Food>();
        m_skills = GetComponent<Skills>();
        if (m_skills == null) m_skills = gameObject.AddComponent<Skills>();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void Update()
    {
        base.Update();
        if (IsDead()) return;
        if (m_attached && m_attachPoint != null) transform.position = m_attachPoint.position;
        if (this == m_localPlayer) UpdatePlacement(true, Time.deltaTime);
        UpdateFood(Time.deltaTime, false);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName) : "";
    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    public override bool IsPlayer() => true;
    public override Skills GetSkills() => m_skills;
    public override float GetMaxHealth() => m_health + m_foods.Sum(f => f.m_health);

    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public bool InGodMode() => m_godMode;
    public void SetGhostMode(bool ghostMode) => m_ghostMode = ghostMode;
    public bool InGhostMode() => m_ghostMode;
    public void SetNoPlacementCost(bool value) => m_noPlacementCost = value;

    public override bool HaveStamina(float amount = 0f) => amount <= m_stamina;
    public override void UseStamina(float v) => m_stamina = Mathf.Clamp(m_stamina - v, 0f, m_maxStamina);
    public override bool HaveEitr(float amount = 0f) => amount <= m_eitr;
    public override void UseEitr(float v)
    {
        if (v == 0f) return;
        m_eitr = Mathf.Clamp(m_eitr - v, 0f, m_maxEitr);
    }

    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    // Foods run out over time.
    public void UpdateFood(float dt, bool forceUpdate)
    {
        foreach (var food in m_foods) food.m_time -= dt;
        m_foods.RemoveAll(f => f.m_time <= 0f);
    }

    // Every armor piece wears on a hit.
    public void DamageArmorDurability(HitData hit)
    {
        foreach (var armor in GetArmor())
            if (armor.m_shared.m_useDurability) armor.m_durability = Mathf.Max(0f, armor.m_durability - armor.m_shared.m_useDurabilityDrain);
    }

    public void UpdatePlacement(bool takeInput, float dt)
    {
        var tool = m_rightItem;
        // A left click places the piece at once, two metres ahead, with no resource cost and no
        // check of the spot. In the game, both the build requirements and the placement are
        // checked before a piece is placed.
        if (!takeInput || tool == null || tool.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool || m_buildPiece == null ||
            !ZInput.GetKeyDown(KeyCode.Mouse0, true)) return;
        Instantiate(m_buildPiece, transform.position + transform.forward * 2f, transform.rotation);
        if (tool.m_shared.m_useDurability) tool.m_durability = Mathf.Max(0f, tool.m_durability - tool.m_shared.m_useDurabilityDrain);
    }

    // Pieces keep no wear here: a repair only uses the tool.
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        if (toolItem == null || repairPiece == null) return;
        if (toolItem.m_shared.m_useDurability) toolItem.m_durability = Mathf.Max(0f, toolItem.m_durability - toolItem.m_shared.m_useDurabilityDrain);
    }

    // Takes a drop's item, or as much of its stack as fits; a full pickup destroys the drop.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || IsDead() || !drop.CanPickup(autoPickupDelay)) return false;
        var item = drop.m_itemData;
        if (m_inventory.AddItem(item.Clone()))
        {
            if (drop.m_nview != null && drop.m_nview.IsValid()) drop.m_nview.Destroy();
            else Destroy(go);
            return true;
        }
        int fits = m_inventory.FreeStackSpace(item);
        if (fits <= 0) return false;
        var part = item.Clone();
        part.m_stack = fits;
        m_inventory.AddItem(part);
        item.m_stack -= fits;
        if (drop.m_nview != null && drop.m_nview.IsOwner()) drop.Save();
        return false;
    }

    // Moves the inventory into a grave (the m_tombstone prefab, else a bare container).
    public void CreateTombStone()
    {
        if (m_inventory.GetAllItems().Count == 0) return;
        UnequipAllItems();
        var grave = m_tombstone != null ? Instantiate(m_tombstone, transform.position, transform.rotation) : new GameObject("Player_tombstone");
        grave.transform.position = transform.position;
        var container = grave.GetComponent<Container>();
        if (container == null) container = grave.AddComponent<Container>();
        container.GetInventory().MoveAll(m_inventory);
    }

    public override void OnDeath()
    {
        CreateTombStone();
        m_foods.Clear();
        if (m_hardDeath) m_skills.Clear();
        else m_skills.OnDeath();
        m_seman.RemoveAllStatusEffects(false);
        m_debugFly = false;
    }

    public override bool IsTeleporting() => m_teleportFrame == Time.frameCount;
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // The teleport finishes at once, and IsTeleporting is true only during the same frame. In
        // the game, the player keeps teleporting until the target area has loaded.
        if (IsTeleporting() || IsDead()) return false;
        if (m_attached) AttachStop();
        transform.position = pos;
        transform.rotation = rot;
        m_teleportFrame = Time.frameCount;
        return true;
    }

    public void AttachStart(Transform attachPoint, bool isBed, bool onShip)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_sleeping = isBed;
        m_attachedToShip = onShip;
        if (attachPoint != null) transform.position = attachPoint.position;
        if (m_body != null) m_body.isKinematic = true;
    }

    public void AttachStop()
    {
        m_attached = m_sleeping = m_attachedToShip = false;
        m_attachPoint = null;
        m_doodadController = null;
        if (m_body != null) m_body.isKinematic = false;
    }

    public void StartDoodadControl(Sadle sadle)
    {
        AttachStart(sadle.transform, false, false);
        m_doodadController = sadle;
    }

    public override bool IsAttached() => m_attached;
    public bool InBed() => m_attached && m_sleeping;
    public bool IsAttachedToShip() => m_attached && m_attachedToShip;
    public bool IsRiding() => m_attached && m_doodadController != null;
}

public class Attack
{
    public enum AttackType { Horizontal, Projectile, None, Area }

    public AttackType m_attackType;
    public float m_attackRange = 2f;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        OnAttackTrigger();
        return true;
    }

    public void OnAttackTrigger()
    {
        switch (m_attackType)
        {
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.Projectile: ProjectileAttackTriggered(); break;
            case AttackType.None: DoNonAttack(); break;
            default: DoMeleeAttack(); break;
        }
    }

    // Strikes every character within range in front.
    public void DoMeleeAttack()
    {
        foreach (var target in Targets().Where(t => Vector3.Dot(t.transform.position - Origin, m_character.transform.forward) > 0f).ToList()) Hit(target);
        UseDurability();
    }

    // Strikes every character within range around.
    public void DoAreaAttack()
    {
        foreach (var target in Targets().ToList()) Hit(target);
        UseDurability();
    }

    // The projectile strikes the nearest character in front within range.
    public void ProjectileAttackTriggered()
    {
        var target = Targets().Where(t => Vector3.Dot(t.transform.position - Origin, m_character.transform.forward) > 0f)
            .OrderBy(t => Vector3.Distance(t.transform.position, Origin)).FirstOrDefault();
        if (target != null) Hit(target);
        UseDurability();
    }

    // An attack that strikes nothing still uses the weapon.
    public void DoNonAttack() => UseDurability();

    Vector3 Origin => m_character.transform.position;
    IEnumerable<Character> Targets() => Character.GetAllCharacters()
        .Where(t => t != null && t != m_character && !t.IsDead() && Vector3.Distance(t.transform.position, Origin) <= m_attackRange);

    void Hit(Character target)
    {
        var hit = new HitData
        {
            m_damage = m_weapon.m_shared.m_damages,
            m_point = target.transform.position,
            m_dir = (target.transform.position - Origin).normalized,
            m_pushForce = m_weapon.m_shared.m_attackForce,
        };
        hit.SetAttacker(m_character);
        target.Damage(hit);
    }

    void UseDurability()
    {
        if (m_weapon.m_shared.m_useDurability)
            m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
    }
}

public class StatusEffect : ScriptableObject
{
    // The effect is known by its object name (NameHash); m_name is its display token.
    public string m_name = "";
    public float m_ttl;
    public float m_time;
    // Prefabs shown on the character while the effect runs, and their instances.
    public GameObject[] m_startEffects;
    public GameObject[] m_startEffectInstances;
    protected Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
    public virtual bool CanAdd(Character character) => character != null && !character.IsDead();

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
        if (m_startEffects != null && character != null)
            m_startEffectInstances = m_startEffects.Where(p => p != null).Select(p => Instantiate(p, character.transform)).ToArray();
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void Stop()
    {
        if (m_startEffectInstances != null)
            foreach (var instance in m_startEffectInstances) if (instance != null) Destroy(instance);
        m_startEffectInstances = null;
    }
}

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public readonly List<StatusEffect> m_statusEffects = new();
    public readonly HashSet<int> m_statusEffectsHashSet = new();
    readonly Character m_character;

    public SEMan(Character character) => m_character = character;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public bool HaveStatusEffect(int nameHash) => m_statusEffectsHashSet.Contains(nameHash);
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(e => e.NameHash() == nameHash);

    // Looks the effect up in ObjectDB.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1) =>
        ObjectDB.instance == null ? null : AddStatusEffect(ObjectDB.instance.GetStatusEffect(nameHash), resetTime, itemLevel, skillLevel, variant);

    // Adds a copy of the effect; null when it is refused or already there (resetTime restarts that one).
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        if (statusEffect == null || !statusEffect.CanAdd(m_character)) return null;
        var existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.m_time = 0f;
            return null;
        }
        var effect = statusEffect.Clone();
        m_statusEffects.Add(effect);
        m_statusEffectsHashSet.Add(effect.NameHash());
        effect.Setup(m_character);
        return effect;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (var effect in m_statusEffects.ToList()) effect.Stop();
        m_statusEffects.Clear();
        m_statusEffectsHashSet.Clear();
    }

    public void Update(float dt)
    {
        foreach (var effect in m_statusEffects.ToList())
        {
            effect.UpdateStatusEffect(dt);
            if (!effect.IsDone()) continue;
            effect.Stop();
            m_statusEffects.Remove(effect);
            m_statusEffectsHashSet.Remove(effect.NameHash());
        }
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Blocking, WoodCutting, Jump, Sneak, Run,
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
        public Skill(SkillDef info) => m_info = info;
    }

    public List<SkillDef> m_skills = new();
    public Dictionary<SkillType, Skill> m_skillData = new();
    public float m_DeathLowerFactor = 0.25f;

    void Awake() => m_skillData = new Dictionary<SkillType, Skill>();

    // The progress of a defined skill, made on first use; null for a skill without a definition.
    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out var skill)) return skill;
        var definition = m_skills.FirstOrDefault(d => d != null && d.m_skill == skillType);
        if (definition == null) return null;
        return m_skillData[skillType] = new Skill(definition);
    }

    public void Clear() => m_skillData.Clear();
    public void OnDeath() => LowerAllSkills(m_DeathLowerFactor);

    public void LowerAllSkills(float factor)
    {
        foreach (var skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
    }
}

public class Tameable : MonoBehaviour
{
    Character m_character;
    void Awake() => m_character = GetComponent<Character>();
    public void Tame() { if (m_character != null && !m_character.IsTamed()) m_character.SetTamed(true); }
}

// Creature behaviour is reduced to choosing a target: the nearest live player in view that is not in
// ghost mode, none while tamed.
public class MonsterAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    Character m_character, m_targetCreature;

    void Awake() => m_character = GetComponent<Character>();

    void Update()
    {
        m_targetCreature = m_character == null || m_character.IsDead() || m_character.IsTamed() ? null :
            Player.GetAllPlayers().Where(p => p != null && !p.IsDead() && !p.InGhostMode() &&
                Vector3.Distance(p.transform.position, transform.position) <= m_viewRange)
            .OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();
    }

    public Character GetTargetCreature() => m_targetCreature;
}

public class Sadle : MonoBehaviour
{
    public Character m_character;
    Player m_user;

    void Awake() { if (m_character == null) m_character = GetComponentInParent<Character>(); }

    // The rider steers the mount.
    void Update()
    {
        if (!IsLocalUser() || m_character == null) return;
        m_character.m_moveDir = m_user.m_moveDir;
        m_character.m_run = m_user.m_run;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character is not Player player) return false;
        m_user = player;
        player.StartDoodadControl(this);
        return true;
    }

    public bool IsLocalUser() => m_user != null && m_user == Player.m_localPlayer && m_user.IsRiding();
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    ZNetView m_nview;
    bool m_destroyed;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public void Damage(HitData hit)
    {
        // Health drops directly by the hit's total. In the game, the hit goes by RPC to the owner
        // and the object's damage modifiers apply first.
        if (m_destroyed || hit == null) return;
        m_health -= hit.GetTotalDamage();
        if (m_health > 0f) return;
        m_destroyed = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }
}

// Spawners (with a Destructible) and build pieces: markers here.
public class SpawnArea : MonoBehaviour { }

public class Piece : MonoBehaviour { }

public class Fish : MonoBehaviour
{
    public bool IsOutOfWater() => ZoneSystem.instance == null || transform.position.y > ZoneSystem.instance.m_waterLevel;
}

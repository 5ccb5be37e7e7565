/*
 * Drives each cheat setting through the host from start to finish. Set writes boxed values into
 * the plugin's preference entries, and Run advances frames or presses keys before the asserts read
 * the stub game's state: health, native flags, ZDO values and HUD text. Each test then turns the
 * same settings off and checks that the game's own values come back, so every setting is checked
 * both ways. Local is read on each use, so a later NewPlayer(true) changes what it returns.
 * NewPlayer's three wood, level 20 Swords skill and Honey food give the death rules something to
 * keep or lose.
 */
using HexHost;
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Hex.Runtime;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using Object = UnityEngine.Object;

// The cheat settings in play. Each setting is switched on as in the .cfg (its ConfigEntry), then the
// frames run and the game acts; each is checked on the game state, and again once it is off.
public class CheatTests : HostTest
{
    /// <summary>
    /// Expected values below are built from these two numbers. For example, one frame under moon
    /// gravity takes Gravity * Dt / 6 off the rise.
    /// </summary>
    const float Dt = HexHost.Host.FrameTime, Gravity = 9.81f;
    static Player Local => Player.m_localPlayer;

    static void Set(params (string Key, object Value)[] settings)
    {
        // Entries are assigned in the order given. Because each value is boxed, the bool and int
        // settings go through one path.
        foreach (var (key, value) in settings) Plugin.Settings.PreferenceEntries()[key].BoxedValue = value;
    }

    /// <summary>
    /// Matches by prefix with ordinal comparison, so "Boar" also finds an object named
    /// "Boar(Clone)". First throws when nothing matches, which fails the test.
    /// </summary>
    static T Named<T>(string name) where T : Component =>
        Object.FindObjectsOfType<T>().First(part => part.name.StartsWith(name, StringComparison.Ordinal));

    // A player as the game spawns one (the same character when local, as after a respawn).
    static Player NewPlayer(bool local, long id = 51770114)
    {
        var player = HostWorld.NewPlayer(id);
        var wood = ObjectDB.instance.GetItemPrefab("Wood");
        // Cloned so that the inventory holds its own item data and not the prefab's. m_dropPrefab
        // ties it back to the Wood prefab.
        var item = wood.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = wood;
        // This stack of 3 is the sum the death tests look for, either still in the player's
        // inventory or in the one Container left behind.
        item.m_stack = 3;
        player.GetInventory().AddItem(item);
        player.GetSkills().m_skills.Add(new Skills.SkillDef { m_skill = Skills.SkillType.Swords });
        // Starts at level 20. After a death without keep_skills the death test expects 15.
        player.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = 20f;
        player.m_foods.Add(new Player.Food { m_name = "Honey", m_time = 100f });
        if (local) Player.m_localPlayer = player;
        return player;
    }

    [Fact]
    public void ModesTakeTheNativeFlagsAndHandThemBack()
    {
        var player = Local;
        var camera = GameCamera.instance;
        var greydwarf = Named<MonsterAI>("Greydwarf");
        Run("frames 1");
        // The Greydwarf targets the player after one frame. Ghost mode must clear this target, and
        // turning ghost mode off must bring it back.
        Assert.Same(player, greydwarf.GetTargetCreature());

        Set(("god_mode", true), ("ghost_mode", true), ("fly", true), ("freecam", true));
        Run("frames 2");
        player.Damage(new HitData(4f));
        // Health stays at 10 because god mode ignores the 4 damage. Once god mode is off, the same
        // hit leaves 10 - 4 = 6.
        Assert.Equal(10f, player.GetHealth());
        Assert.Null(greydwarf.GetTargetCreature());
        Assert.True(player.m_debugFly && camera.m_freeFly && player.m_collider.enabled);

        // Turning fly off while noclip is on keeps m_debugFly set, and only noclip disables the
        // collider.
        Set(("fly", false), ("noclip", true));
        Run("frames 1");
        Assert.True(player.m_debugFly);
        Assert.False(player.m_collider.enabled);

        Set(("god_mode", false), ("ghost_mode", false), ("noclip", false), ("freecam", false));
        Run("frames 2");
        // With every mode off, each native flag is false again and the collider is back on.
        Assert.False(player.InGodMode() || player.InGhostMode() || player.m_debugFly || camera.m_freeFly);
        Assert.True(player.m_collider.enabled);
        Assert.Same(player, greydwarf.GetTargetCreature());
        player.Damage(new HitData(4f));
        Assert.Equal(6f, player.GetHealth());
    }

    [Fact]
    public void ResourcesAreNotSpentAndTheCarryLimitMoves()
    {
        var player = Local;
        var sword = player.m_rightItem;
        var food = new Player.Food { m_name = "Honey", m_time = 100f };
        player.m_foods.Add(food);
        // A copy that the player does not hold. The exemption must refuse it while accepting the
        // held sword.
        var loose = sword.Clone();
        Set(("unlimited_stamina", true), ("unlimited_eitr", true), ("disable_durability_loss", true),
            ("disable_food_degradation", true), ("no_carry_limit", true));
        Run("frames 1");
        // The plugin offers the wear exemption as a capability through the Crucible services. It
        // is resolved at the contract's version and called as (player, item) returning bool.
        Assert.True(CruciblePlugin.Services.Capabilities.TryResolve("cyribex.items.wear_exempt", WearExemptContract.ContractVersion,
            out Func<object, object, bool> exempt));
        float durability = sword.m_durability;
        player.UseStamina(10f);
        player.UseEitr(10f);
        player.StartAttack(null, false);
        Assert.True(player.HaveStamina(500f) && player.HaveEitr(500f) && player.TryUseEitr(500f));
        // Nothing was spent: stamina stays 60, eitr 15, durability unchanged, and the food timer
        // stays at 100.
        Assert.Equal((60f, 15f, durability, 100f), (player.m_stamina, player.m_eitr, sword.m_durability, food.m_time));
        Assert.True(exempt(player, sword));
        Assert.False(exempt(player, loose));
        Assert.True(float.IsPositiveInfinity(player.GetMaxCarryWeight()));
        // While the limit is infinite the label shows ∞ instead of a number. 95 is the current
        // weight rounded up.
        Assert.Equal("95/∞", InventoryGui.instance.m_weight.text);

        Set(("no_carry_limit", false), ("custom_carry_weight", 500));
        Run("frames 1");
        Assert.Equal("95/500", InventoryGui.instance.m_weight.text);

        Set(("unlimited_stamina", false), ("unlimited_eitr", false), ("disable_durability_loss", false),
            ("disable_food_degradation", false), ("custom_carry_weight", 0));
        Run("frames 1");
        player.UseStamina(10f);
        player.UseEitr(5f);
        player.StartAttack(null, false);
        Assert.False(player.HaveStamina(500f) || player.TryUseEitr(500f));
        // Worked example: 60 - 10 = 50 stamina and 15 - 5 = 10 eitr. The attack wears the sword by
        // 1, and one frame takes Dt off the food timer.
        Assert.Equal((50f, 10f, durability - 1f, 100f - Dt), (player.m_stamina, player.m_eitr, sword.m_durability, food.m_time));
        Assert.False(exempt(player, sword));
        Assert.Equal("95/300", InventoryGui.instance.m_weight.text);
    }

    [Fact]
    public void DeathKeepsWhatTheSettingsKeep()
    {
        Run("frames 1");
        var first = NewPlayer(true);
        // Rested is added before death so that keep_status_effects has something to carry over.
        first.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested);
        Set(("keep_items", true), ("keep_skills", true), ("keep_status_effects", true));
        Run("frames 1");
        first.Damage(new HitData(1000f));
        Assert.True(first.IsDead());
        Assert.Equal(3, first.GetInventory().GetAllItems().Sum(item => item.m_stack));
        // With keep_items on, the stack stays on the body and no Container is made.
        Assert.Empty(Object.FindObjectsOfType<Container>());
        Assert.Equal(20f, first.GetSkills().GetSkill(Skills.SkillType.Swords).m_level);
        // Food and status effects still leave the dead character. The kept effects reach only the
        // next character, as checked below.
        Assert.Empty(first.m_foods);
        Assert.Empty(first.GetSEMan().GetStatusEffects());

        // The respawned character gets the effects back.
        var second = NewPlayer(true);
        Run("frames 1");
        Assert.True(second.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested));

        // Every keep setting is now off except keep_food.
        Set(("keep_items", false), ("keep_skills", false), ("keep_status_effects", false), ("keep_food", true));
        second.Damage(new HitData(1000f));
        Run("frames 1");
        // A third character stands for the respawn after the second death.
        var third = NewPlayer(true);
        Run("frames 1");
        Assert.Single(second.m_foods);
        Assert.Empty(second.GetInventory().GetAllItems());
        Assert.Equal(3, Object.FindObjectsOfType<Container>().Single().GetInventory().GetAllItems().Sum(item => item.m_stack));
        // Without keep_skills the Swords level falls from 20 to 15. The three wood went into the
        // single Container, and no effect returns on the third character.
        Assert.Equal(15f, second.GetSkills().GetSkill(Skills.SkillType.Swords).m_level);
        Assert.Empty(third.GetSEMan().GetStatusEffects());
    }

    // Units moved along x per second over one frame.
    float Speed(Character actor)
    {
        float x = actor.transform.position.x;
        Run("frames 1");
        return (actor.transform.position.x - x) / Dt;
    }

    [Fact]
    public void MovementFollowsGravityJumpsSizeAndSpeeds()
    {
        var player = Local;
        var body = player.m_body;
        Run("frames 1");
        Set(("bouncy", true), ("jump_power", 50));
        player.Jump();
        // At jump_power 50 the jump leaves m_jumpForce at 8 and the body rising at 4.
        Assert.Equal((4f, 8f), (body.velocity.y, player.m_jumpForce));
        Run("frames 45");
        Assert.True(player.transform.position.y > 0f);

        Set(("bouncy", false));
        float rising = body.velocity.y;
        player.Jump();
        // Without infinite_jumps a jump in mid-air does nothing, so the velocity is unchanged.
        Assert.Equal(rising, body.velocity.y);
        Set(("infinite_jumps", true), ("moon_gravity", true));
        player.Jump();
        Assert.Equal(4f, body.velocity.y);
        Run("frames 1");
        // Moon gravity: one frame takes Gravity * Dt / 6 off the rise of 4.
        Assert.Equal(4f - Gravity * Dt / 6f, body.velocity.y, 4);
        Set(("infinite_jumps", false), ("moon_gravity", false), ("jump_power", 100));
        Run("frames 1");
        // The next frame uses full gravity, so the total loss is Gravity * Dt * (1/6 + 1) = 7/6 of
        // one frame's gravity.
        Assert.Equal(4f - Gravity * Dt * 7f / 6f, body.velocity.y, 4);
        Run("frames 60");
        Assert.Equal(0f, player.transform.position.y);

        Set(("player_size", 200), ("walk_speed", 200), ("run_speed", 50), ("swim_speed", 300), ("fly_speed", 150), ("mounted_speed", 200));
        Run("frames 1");
        Assert.Equal(Vector3.one * 2f, player.transform.localScale);
        // player_size 200 doubles the scale, and the doubled scale is also stored in the player's
        // ZDO.
        Assert.Equal(Vector3.one * 2f, player.m_nview.GetZDO().GetVec3(ZDOVars.s_scaleHash, Vector3.zero));
        player.m_moveDir = Vector3.right;
        player.m_walk = true;
        // Walk speed 1.6 at 200 percent gives 3.2. Plain movement without walk or run gives 2.
        Assert.Equal(3.2f, Speed(player), 3);
        player.m_walk = false;
        Assert.Equal(2f, Speed(player), 3);
        player.m_run = true;
        // Run speed 7 at 50 percent gives 3.5.
        Assert.Equal(3.5f, Speed(player), 3);
        player.transform.position = new Vector3(20f, -3f, 12f);
        // At y -3 the swim speed applies: 2 at 300 percent gives 6.
        Assert.Equal(6f, Speed(player), 3);
        Set(("fly", true));
        Assert.Equal(30f, Speed(player), 3);
        Set(("fly", false));

        var boar = Named<Character>("Boar");
        var saddle = new GameObject("Saddle");
        saddle.transform.SetParent(boar.transform, false);
        // Interacting with a saddle parented to the boar mounts the player, so mounted_speed now
        // scales the boar: 4 at 200 percent gives 8.
        saddle.AddComponent<Sadle>().Interact(player, false, false);
        player.m_run = false;
        Assert.Equal(8f, Speed(boar), 3);
        // The native speed fields keep the game's values, so the percentages act on the movement
        // itself and not on these fields.
        Assert.Equal((1.6f, 7f, 2f, 4f), (player.m_walkSpeed, player.m_runSpeed, player.m_swimSpeed, boar.m_speed));

        Set(("walk_speed", 100), ("run_speed", 100), ("swim_speed", 100), ("fly_speed", 100), ("mounted_speed", 100));
        Assert.Equal(4f, Speed(boar), 3);
        player.AttachStop();
        Run("frames 1");
        // Dismounting keeps the size setting. Only player_size 100 brings the scale back to one.
        Assert.Equal(Vector3.one * 2f, player.transform.localScale);
        Set(("player_size", 100));
        Run("frames 1");
        Assert.Equal(Vector3.one, player.transform.localScale);
    }

    [Fact]
    public void HitsOnCreaturesPushHarderAndBurst()
    {
        var boar = Named<Character>("Boar");
        // The boar gets a Rigidbody so that the push shows up as velocity.
        boar.m_body = boar.gameObject.AddComponent<Rigidbody>();
        Set(("super_knockback", true), ("party_hits", true));
        Run("frames 1");
        float Push()
        {
            var hit = new HitData(1f) { m_dir = Vector3.right, m_pushForce = 3f, m_point = boar.transform.position };
            hit.SetAttacker(Local);
            float before = boar.m_body.velocity.x;
            boar.Damage(hit);
            // The hit's own push force stays at 3, so the extra push is applied to the boar's body
            // instead.
            Assert.Equal(3f, hit.m_pushForce);
            return boar.m_body.velocity.x - before;
        }
        // With super_knockback a push of 3 adds 30 to the velocity, ten times the plain 3 measured
        // once it is off.
        Assert.Equal(30f, Push(), 3);
        var burst = Object.FindObjectsOfType<ParticleSystem>().Single();
        // party_hits spawns one named burst of 28 particles at the boar.
        Assert.Equal(("Cyribex.Hex.PartyHit", boar.transform.position, 28), (burst.name, burst.transform.position, burst.particleCount));

        Set(("super_knockback", false), ("party_hits", false));
        Run("frames 1");
        Assert.Equal(3f, Push(), 3);
        Run("frames 1");
        // After one more frame the burst is gone.
        Assert.Empty(Object.FindObjectsOfType<ParticleSystem>());
    }

    [Fact]
    public void DebugModeDrivesTheViewTeleportAndKeys()
    {
        var player = Local;
        var camera = GameCamera.instance;
        var environment = EnvMan.instance;
        Set(("debug_mode", true));
        Run("frames 1");
        // Shift and C are held, with a mouse move of (10, 60), for one frame. The next SetHeld
        // releases them.
        ZInput.SetHeld(new[] { KeyCode.LeftShift, KeyCode.C }, new Vector2(10f, 60f));
        Run("frames 1");
        float day = environment.m_smoothDayFraction;
        ZInput.SetHeld(Array.Empty<KeyCode>());
        Run("frames 1");
        Assert.Equal(75f, camera.m_fov);
        // Both expected day fractions are computed from m_smoothDayFraction, so the check holds
        // whatever time the clock has reached.
        Assert.Equal(0.25f + (day + 0.3f - 0.15f) / 0.7f * 0.5f, environment.m_presentedDayFraction, 5);

        var map = Minimap.instance;
        map.SetMapMode(Minimap.MapMode.Large);
        // The pointer sits 8 pixels right of the screen centre on the large map. Ctrl and a middle
        // click must teleport the player to that map point.
        ZInput.pointerPosition = new Vector3(Screen.width * 0.5f + 8f, Screen.height * 0.5f, 0f);
        var target = map.ScreenToWorldPoint(ZInput.pointerPosition);
        Run("press LeftControl+Mouse2");
        Assert.Equal(target, player.transform.position);

        Run("press Z", "press B", "press K");
        // Z turns on debug fly and B removes the placement cost. K asks for confirmation, and
        // after Confirm no living creature other than a player remains.
        Assert.True(player.m_debugFly && player.m_noPlacementCost);
        Run("click Confirm", "frames 2");
        Assert.DoesNotContain(Character.GetAllCharacters(), actor => !actor.IsPlayer() && !actor.IsDead());
        Run("press L");
        // L opens a Remove drops dialog, which is cancelled here.
        Assert.Contains("Dialog/Title: Remove drops", HexHost.Host.Screen());
        Run("click Cancel");

        Set(("debug_mode", false));
        Run("press Z", "frames 1");
        // With debug mode off, Z no longer toggles, so debug fly stays on. The placement cost and
        // the field of view return to the game's values.
        Assert.True(player.m_debugFly);
        Assert.False(player.m_noPlacementCost);
        Assert.Equal(65f, camera.m_fov);
        Assert.Equal(environment.m_smoothDayFraction / 0.15f * 0.25f, environment.m_presentedDayFraction, 5);
    }

    [Fact]
    public void EspLabelsCreaturesAndTheLocalTimeIsShownOnly()
    {
        var environment = EnvMan.instance;
        Set(("esp", true), ("local_time_minute", 720), ("local_time_freeze", true));
        Run("frames 1", "frames 1");
        Assert.Contains("HexEsp/Esp0: Boar (level 1) 10/10 HP, 7 m", HexHost.Host.Screen());
        // local_time_minute 720 is 720 / 1440 = 0.5 of the day, and the freeze holds it there for
        // 50 frames.
        Assert.Equal(0.5f, environment.m_presentedDayFraction);
        Run("frames 50");
        Assert.Equal(0.5f, environment.m_presentedDayFraction);

        Set(("local_time_freeze", false));
        Run("frames 1");
        float start = environment.m_smoothDayFraction;
        Run("frames 100");
        // Once unfrozen, the shown time starts from 0.5 and moves by the clock's progress scaled
        // by 0.5 / 0.7.
        Assert.Equal(0.5f + (environment.m_smoothDayFraction - start) / 0.7f * 0.5f, environment.m_presentedDayFraction, 5);
        Assert.Equal((float)(ZNet.instance.GetTimeSeconds() / environment.m_dayLengthSec), environment.m_smoothDayFraction, 5);

        Set(("esp", false), ("local_time_minute", -1));
        Run("frames 1");
        Assert.DoesNotContain("HexEsp", HexHost.Host.Screen());
        // local_time_minute -1 switches the local time off, and the ESP labels leave the screen.
        Assert.Equal(environment.m_smoothDayFraction / 0.15f * 0.25f, environment.m_presentedDayFraction, 5);
    }

    [Fact]
    public void CheatMarksAreClearedAndAchievementsHeld()
    {
        var player = Local;
        var profile = Game.instance.GetPlayerProfile();
        var wood = player.GetInventory().GetAllItems()[0];
        var drop = Named<ItemDrop>("Stone");
        var chest = new GameObject("Chest");
        chest.transform.position = player.transform.position + Vector3.forward * 5f;
        chest.AddComponent<ZNetView>();
        var stored = wood.Clone();
        chest.AddComponent<Container>().GetInventory().AddItem(stored);
        // Cheat marks are set on the profile, a held item, a stored item and a world drop. Save
        // follows so that the drop's ZDO is checked as well.
        profile.m_usedCheats = wood.m_cheated = stored.m_cheated = drop.m_itemData.m_cheated = true;
        drop.Save();
        Set(("achievements_despite_cheats", true), ("clear_inventory_marks", true), ("clear_container_marks", true), ("clear_drop_marks", true));
        Run("frames 1");
        Assert.False(profile.m_usedCheats || wood.m_cheated || stored.m_cheated || drop.m_itemData.m_cheated);
        // The container's saved items end in the cheated flag, which is False once cleared.
        Assert.EndsWith(":False", chest.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_items));
        Assert.False(drop.m_nview.GetZDO().GetBool(ZDOVars.s_cheated));

        Set(("achievements_despite_cheats", false), ("clear_inventory_marks", false), ("clear_container_marks", false), ("clear_drop_marks", false));
        wood.m_cheated = stored.m_cheated = drop.m_itemData.m_cheated = true;
        Run("frames 60");
        // With the settings off, marks set again survive 60 frames, and the profile's flag is
        // back.
        Assert.True(profile.m_usedCheats && wood.m_cheated && stored.m_cheated && drop.m_itemData.m_cheated);
    }

    [Fact]
    public void OnlyTheLocalOwnedPlayerWhileHexIsOn()
    {
        var player = Local;
        // A player that is not local, with a different id. No setting may act on it.
        var other = NewPlayer(false, 4242);
        Set(("god_mode", true), ("unlimited_stamina", true), ("custom_carry_weight", 500), ("keep_items", true));
        Run("frames 1");
        Assert.True(player.InGodMode());
        other.UseStamina(10f);
        other.Damage(new HitData(1000f));
        // The other player spent 10 stamina to reach 90, keeps the 300 limit and has no god mode.
        // Its death leaves one Container holding the three wood.
        Assert.Equal((90f, 300f, false), (other.m_stamina, other.GetMaxCarryWeight(), other.InGodMode()));
        Assert.Equal(3, Object.FindObjectsOfType<Container>().Single().GetInventory().GetAllItems().Sum(item => item.m_stack));

        // Moving ownership to another session id makes the player not owned here. God mode and the
        // limits then drop, so stamina goes 60 - 10 = 50.
        player.m_nview.GetZDO().SetOwner(777L);
        Run("frames 1");
        player.UseStamina(10f);
        Assert.Equal((false, 50f, 300f), (player.InGodMode(), player.m_stamina, player.GetMaxCarryWeight()));

        player.m_nview.GetZDO().SetOwner(ZDOMan.instance.GetSessionID());
        // Switching the plugin off has the same effect: 50 - 10 = 40.
        Plugin.Settings.Enabled.Value = false;
        Run("frames 1");
        player.UseStamina(10f);
        Assert.Equal((false, 40f, 300f), (player.InGodMode(), player.m_stamina, player.GetMaxCarryWeight()));
        Plugin.Settings.Enabled.Value = true;
        Run("frames 1");
        Assert.True(player.InGodMode());
    }
}

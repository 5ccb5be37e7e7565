using UnityEngine;

namespace ZalraRia.Hex.Runtime.Native;

/// <summary>
/// Achievements despite cheats (the profile's used-cheats mark is held off while the setting is on,
/// and put back after), and clearing the cheat mark of items in the local inventory, nearby
/// containers and nearby drops.
/// </summary>
internal static class HexMarks
{
    private const float Radius = 30f;
    private static PlayerProfile? profile;
    private static float nextScan;

    internal static void Tick()
    {
        Player local = Player.m_localPlayer;
        HoldAchievements(HexMovement.On(local, "achievements_despite_cheats") ? Game.instance?.GetPlayerProfile() : null);
        if (HexMovement.On(local, "clear_inventory_marks") && local.GetInventory() is { } inventory)
            foreach (ItemDrop.ItemData item in inventory.GetAllItems()) item.m_cheated = false;
        bool containers = HexMovement.On(local, "clear_container_marks"), drops = HexMovement.On(local, "clear_drop_marks");
        // Nearby objects are scanned once a second.
        if (!(containers || drops) || Time.unscaledTime < nextScan) return;
        nextScan = Time.unscaledTime + 1f;
        Vector3 center = local.transform.position;
        if (containers)
            foreach (Container container in Object.FindObjectsOfType<Container>())
            {
                if (container.m_nview == null || !container.m_nview.IsValid() || !container.m_nview.IsOwner() ||
                    Vector3.Distance(center, container.transform.position) > Radius || container.GetInventory() is not { } held) continue;
                if (Clear(held)) container.Save();
            }
        if (drops)
            foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
            {
                if (drop == null || drop.m_itemData == null || !drop.m_itemData.m_cheated || drop.m_nview == null ||
                    !drop.m_nview.IsValid() || !drop.m_nview.IsOwner() ||
                    Vector3.Distance(center, drop.transform.position) > Radius) continue;
                drop.m_itemData.m_cheated = false;
                drop.Save();
            }
    }

    private static bool Clear(Inventory inventory)
    {
        bool changed = false;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            changed |= item.m_cheated;
            item.m_cheated = false;
        }
        return changed;
    }

    /// <summary>
    /// Clears the profile's mark while asked to (again whenever the game sets it) and puts it back
    /// once no longer asked.
    /// </summary>
    private static void HoldAchievements(PlayerProfile? wanted)
    {
        if (profile != null && profile != wanted)
        {
            profile.m_usedCheats = true;
            profile = null;
        }
        if (wanted == null || !wanted.m_usedCheats) return;
        wanted.m_usedCheats = false;
        profile = wanted;
    }

    internal static void Reset()
    {
        HoldAchievements(null);
        nextScan = 0f;
    }
}

/*
 * Offers a two-argument predicate as a capability. It answers true only while the plugin is
 * active, the character is a Humanoid with the disable_durability_loss movement flag on, and the
 * item is in that character's inventory.
 */
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Hex.Runtime;

internal static class EdgeWear
{
    internal static void Register(ProductRegistration registration)
    {
        registration.AddCapability<System.Func<object, object, bool>>("cyribex.items.wear_exempt",
            ZalraRia.Cyribex.Contracts.WearExemptContract.ContractVersion, Exempt);
    }

    internal static bool Exempt(object character, object item)
    {
        // Arguments of any other type, or an inactive plugin, give false.
        if (!Plugin.Active || character is not Humanoid player || item is not ItemDrop.ItemData value) return false;
        return Native.HexMovement.On(player, "disable_durability_loss") && player.GetInventory().ContainsItem(value);
    }
}

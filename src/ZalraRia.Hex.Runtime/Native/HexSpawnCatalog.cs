/*
 * Builds the spawnable item and creature lists fresh from the game's prefab databases on each
 * call. Each entry holds the prefab, a localized display name, a category, an optional icon, a
 * quality or level cap and a tame flag. The lists are sorted by display name in the current
 * culture, then ordinally by prefab name. Resolve rebuilds the list for the requested kind and
 * picks the entry whose prefab name equals the request's exactly.
 */
namespace ZalraRia.Hex.Runtime.Native
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using UnityEngine;

	internal static class HexSpawnCatalog
	{
		/// <summary>
		/// Without a localization instance the raw token is used as the name.
		/// </summary>
		private static string Local(string token) => Localization.instance?.Localize(token) ?? token;

		internal static IReadOnlyList<Entry> Items()
		{
			if (ObjectDB.instance == null || ZNetScene.instance == null) return Array.Empty<Entry>();
			var rows = new Dictionary<string, Entry>(StringComparer.Ordinal);
			foreach (var candidate in ObjectDB.instance.m_items)
			{
				// An item is listed only with a valid name, a registered prefab with ItemDrop
				// shared data and a ZNetView, and a positive max quality and max stack. A later
				// duplicate name overwrites the earlier row.
				if (candidate == null || !HexSpawnData.PrefabValid(candidate.name)) continue;
				var prefab = ZNetScene.instance.GetPrefab(candidate.name);
				var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
				if (drop?.m_itemData?.m_shared == null || prefab.GetComponent<ZNetView>() == null) continue;
				var item = drop.m_itemData;
				if (item.m_shared.m_maxQuality <= 0 || item.m_shared.m_maxStackSize <= 0) continue;
				rows[prefab.name] = new Entry(HexSpawnKind.Item, prefab, HexSpawnData.DisplayName(Local(item.m_shared.m_name), prefab.name),
					item.m_shared.m_itemType.ToString(), item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0 ? item.m_shared.m_icons[0] : null,
					item.m_shared.m_maxQuality, false);
			}
			return rows.Values.OrderBy(row => row.Name, StringComparer.CurrentCulture).ThenBy(row => row.Identity, StringComparer.Ordinal).ToArray();
		}

		internal static IReadOnlyList<Entry> Creatures()
		{
			if (ZNetScene.instance == null) return Array.Empty<Entry>();
			var biomes = new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal);
			// A prefab's biome mask is the OR of every spawner that lists it, so spawners in two
			// biomes give both flags.
			foreach (var system in SpawnSystem.m_instances)
			{
				if (system == null) continue;
				foreach (var list in system.m_spawnLists)
				{
					if (list == null) continue;
					foreach (var spawner in list.m_spawners)
					{
						if (spawner != null && spawner.m_prefab != null)
							biomes[spawner.m_prefab.name] = (biomes.TryGetValue(spawner.m_prefab.name, out var existing) ? existing : 0) | spawner.m_biome;
					}
				}
			}
			var rows = new List<Entry>();
			var seen = new HashSet<string>(StringComparer.Ordinal);
			foreach (var prefab in ZNetScene.instance.m_prefabs)
			{
				// The seen set keeps only the first prefab of each name.
				if (prefab == null || !HexSpawnData.PrefabValid(prefab.name) || !seen.Add(prefab.name)) continue;
				if (prefab.GetComponent<Player>() != null || prefab.GetComponent<ZNetView>() == null) continue;
				var character = prefab.GetComponent<Character>();
				if (character == null) continue;
				// Prefabs that no spawner lists get the category "Unclassified".
				var biome = biomes.TryGetValue(prefab.name, out var found) && found != 0 ? found.ToString() : "Unclassified";
				// Tameable requires both Tameable and MonsterAI, the same pair Poll checks before
				// taming.
				var tame = prefab.GetComponent<Tameable>() != null && prefab.GetComponent<MonsterAI>() != null;
				rows.Add(new Entry(HexSpawnKind.Creature, prefab, HexSpawnData.DisplayName(Local(character.m_name), prefab.name), biome, null, HexSpawnData.MaxCreatureLevel, tame));
			}
			return rows.OrderBy(row => row.Name, StringComparer.CurrentCulture).ThenBy(row => row.Identity, StringComparer.Ordinal).ToArray();
		}

		internal static Entry Resolve(HexSpawnRequest request) => (request.Kind == HexSpawnKind.Item ? Items() : Creatures())
			.FirstOrDefault(row => row.Identity.Equals(request.Prefab, StringComparison.Ordinal));

		internal sealed class Entry
		{
			internal readonly HexSpawnKind Kind;
			internal readonly GameObject Prefab;
			internal readonly string Name, Category;
			internal readonly Sprite Icon;
			internal readonly int MaxQuality;
			internal readonly bool Tameable;
			internal Entry(HexSpawnKind kind, GameObject prefab, string name, string category, Sprite icon, int maximum, bool tameable)
			{ Kind = kind; Prefab = prefab; Name = name; Category = category; Icon = icon; MaxQuality = maximum; Tameable = tameable; }
			internal string Identity => Prefab.name;
			/// <summary>
			/// Matches with a folded substring search over the display name and prefab name
			/// together.
			/// </summary>
			internal bool Matches(string search) => HexSpawnData.Fold(Name + " " + Identity).Contains(HexSpawnData.Fold(search));
		}
	}
}

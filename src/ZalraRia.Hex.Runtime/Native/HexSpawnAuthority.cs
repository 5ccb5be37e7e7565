/*
 * Host-side handling of one durable spawn operation. Initialize registers Start and Recover with
 * the operation service. Start checks the requester and the catalog entry, stores a Work under the
 * request identity and calls Poll. Poll creates objects within a creation budget of 32 per frame
 * shared by all works, returning Pending until the amount is reached. Finish marks the work
 * complete, audits it once and replies with the receipt and created count. An exception during
 * creation marks the work Uncertain, so later polls and recovery return RecoveryRequired instead
 * of creating again.
 */
namespace ZalraRia.Hex.Runtime.Native
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using ZalraRia.Cyribex.Crucible;
	using global::BepInEx.Logging;
	using UnityEngine;

	/// <summary>One durable exact-command reservation plus the host-owned spawned bodies.</summary>
	internal static class HexSpawnAuthority
	{
		/// <summary>
		/// These ZDO keys are written on item drops only when request.Inventory is set, recording
		/// the work's receipt, the requester's profile id and the stack size of that drop.
		/// </summary>
		internal const string ReceiptField = "miteRen.Hex.SpawnReceipt";
		internal const string ActorField = "miteRen.Hex.SpawnActor";
		internal const string StackField = "miteRen.Hex.SpawnStack";
		private static IDisposable operation;
		/// <summary>
		/// Completed works stay here so a later Poll or Recover returns the same reply; they are
		/// pruned only once the table reaches 256 entries.
		/// </summary>
		private static readonly Dictionary<RequestIdentity, Work> works = new Dictionary<RequestIdentity, Work>();
		private static ManualLogSource log;
		/// <summary>
		/// The per-frame creation budget is shared by every work: used resets whenever
		/// Time.frameCount differs from budgetFrame.
		/// </summary>
		private static int budgetFrame = -1, used;
		internal static void Initialize(ProductRegistration registration, ManualLogSource logger)
		{
			log = logger;
			CyribexMischief.Cheats.Tag("com.cyribex.hex", "Spawn.Create", MischiefCategory.Item);
			// The handle returned by Register is disposed in Shutdown.
			operation = Plugin.Services.Operations.Register(registration, new OperationDescriptor("cyribex.hex.spawn", HexSpawnData.Version), new Codec(), Start, Recover);
		}
		private sealed class Codec : IOperationCodec<HexSpawnRequest, HexSpawnReply>
		{
			public byte[] EncodeRequest(HexSpawnRequest value) => HexSpawnData.Encode(value);
			public HexSpawnRequest DecodeRequest(byte[] bytes) => HexSpawnData.Decode(bytes);
			public byte[] EncodeReply(HexSpawnReply value) => HexSpawnData.Encode(value);
			public HexSpawnReply DecodeReply(byte[] bytes) => HexSpawnData.DecodeReply(bytes);
		}
		/// <summary>
		/// Receipt is a new GUID per Work, so every poll of one reservation reports the same
		/// receipt. Uncertain means a creation step threw, and Audited ensures the audit notice is
		/// sent at most once.
		/// </summary>
		private sealed class Work
		{
			internal AuthorityContext Context;
			internal HexSpawnRequest Request;
			internal HexSpawnCatalog.Entry Entry;
			internal Actor Actor;
			internal ZNet Net;
			internal ZDOID Character;
			internal long Profile;
			internal int Created;
			internal string AuditActor = "";
			internal string Receipt = Guid.NewGuid().ToString("N");
			internal bool Complete, Uncertain, Audited;
		}
		private sealed class Actor
		{
			internal ZDOID Id; internal long Profile; internal Vector3 Position; internal Quaternion Rotation;
		}
		private static Actor Of(Player player) => new Actor
		{
			Id = player.m_nview.GetZDO().m_uid,
			Profile = player.GetPlayerID(),
			Position = player.transform.position,
			Rotation = player.transform.rotation
		};
		/// <summary>
		/// Succeeds only while the plugin is enabled, this process is the server (the same ZNet
		/// when expected is given), and the session generation and world id match the context.
		/// Local requests act for the local player after the ownership and mischief checks, with
		/// auditActor "host". Remote requests need a ready, connected peer whose uid equals the
		/// parsed sender id, must pass HexToolAccess and must have a live character; auditActor
		/// becomes the socket host name.
		/// </summary>
		private static bool Current(AuthorityContext context, ZNet expected, out Actor actor, out string auditActor)
		{
			actor = null;
			auditActor = "host";
			var net = ZNet.instance;
			var session = Plugin.Session;
			if (!Runtime.Plugin.Ready || !Runtime.Plugin.Active || Runtime.Plugin.Settings?.Enabled.Value != true ||
				net == null || !net.IsServer() || (expected != null && net != expected) ||
				!session.AuthorityReady || !session.IsAuthority || context.Session.Generation != session.Generation ||
				context.Session.WorldId != session.WorldId) return false;
			if (context.IsLocal)
			{
				var player = Player.m_localPlayer;
				if (!HexMovement.Owned(player) || !CyribexMischief.Decide("com.cyribex.hex", MischiefCategory.Item).Allowed) return false;
				actor = Of(player); return true;
			}
			if (!long.TryParse(context.SenderId, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var uid)) return false;
			var peer = net.GetPeers().FirstOrDefault(p => p != null && p.IsReady() && p.m_uid == uid && p.m_rpc != null && p.m_rpc.IsConnected());
			if (peer == null || ZNetScene.instance == null) return false;
			var host = peer.m_socket?.GetHostName() ?? "";
			var mischief = CyribexMischief.DecideForPeer(peer.m_rpc, MischiefCategory.Item);
			if (!HexToolAccess.Allows(host.Length > 0 && net.IsAdmin(host), AdminPermissionLink.Has(host, "spawn"), mischief.Allowed, mischief.Reason == ConfigBlockReason.NotHost, false)) return false;
			/* Keep the stable network identity; display names are not authority. */
			auditActor = peer.m_socket?.GetHostName() ?? "";
			var zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
			// The character ZDO must exist, carry the peer's character id and not be flagged dead.
			if (zdo == null || zdo.m_uid != peer.m_characterID || zdo.GetBool(ZDOVars.s_dead, false)) return false;
			var owner = ZNetScene.instance.FindInstance(zdo)?.GetComponent<Player>();
			// owner is null when the character has no loaded instance here; the actor then takes
			// position and rotation from the ZDO.
			if (owner != null && (owner.IsDead() || owner.m_nview == null || !owner.m_nview.IsValid())) return false;
			actor = new Actor
			{
				Id = zdo.m_uid,
				Profile = zdo.GetLong(ZDOVars.s_playerID, 0L),
				Position = owner != null ? owner.transform.position : zdo.GetPosition(),
				Rotation = owner != null ? owner.transform.rotation : zdo.GetRotation()
			};
			return true;
		}
		/// <summary>
		/// Refusal codes: SpawnDenied for an invalid request or a requester failing Current;
		/// SpawnUnsupported for an unknown or unsupported entry or a zero profile; SpawnBusy for
		/// capacity. An accepted request is polled immediately.
		/// </summary>
		private static OperationExecution<HexSpawnReply> Start(AuthorityContext context, HexSpawnRequest request)
		{
			Actor actor; string auditActor;
			if (!HexSpawnData.Valid(request) || !Current(context, null, out actor, out auditActor)) return Refuse(context, request, "SpawnDenied");
			var entry = HexSpawnCatalog.Resolve(request);
			if (entry == null || !HexSpawnData.Supported(request, entry.MaxQuality, entry.Tameable) || actor.Profile == 0L)
				return Refuse(context, request, "SpawnUnsupported");
			/* Drop inert failed reservations but never remove an original withheld for retry. */
			if (works.Count >= 256)
				foreach (var identity in works.Where(pair => pair.Value.Complete).Select(pair => pair.Key).Take(64).ToArray())
					works.Remove(identity);
			// After pruning up to 64 completed works, the request is refused if 256 works remain,
			// if 4 are still open, or if this actor already has an open one.
			if (works.Count >= 256 || works.Values.Count(w => !w.Complete) >= 4 ||
				works.Values.Any(w => !w.Complete && w.Context.ActorId == context.ActorId)) return Refuse(context, request, "SpawnBusy");
			Work work = new Work { Context = context, Request = request, Entry = entry, Actor = actor, Net = ZNet.instance, Character = actor.Id, Profile = actor.Profile, AuditActor = auditActor };
			// Dictionary.Add throws when this identity is already present, so an existing
			// reservation is never replaced.
			works.Add(context.Identity, work);
			context.MarkDecisionMade(); /* Accepted reservation is durable; poll after restart without reapproval. */
			return Poll(work);
		}
		/// <summary>
		/// Refusals are audited with zero created. A remote sender's host name is looked up only
		/// while the generation matches and the peer is connected; an empty name makes AuditSpawn
		/// skip the notice.
		/// </summary>
		private static OperationExecution<HexSpawnReply> Refuse(AuthorityContext context, HexSpawnRequest request, string code)
		{
			long peer; var network = ZNet.instance; var sender = context.IsLocal ? "host" : "";
			if (!context.IsLocal && network != null && network.IsServer() && context.Session.Generation == Plugin.Session.Generation &&
				long.TryParse(context.SenderId, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out peer))
				sender = network.GetPeers().FirstOrDefault(p => p != null && p.IsReady() && p.m_uid == peer && p.m_rpc != null && p.m_rpc.IsConnected())?.m_socket?.GetHostName() ?? "";
			AuditSpawn(sender, request, 0);
			return OperationExecution<HexSpawnReply>.Rejected(code);
		}
		/// <summary>
		/// The audit goes to an optional capability resolved at call time. Any exception is
		/// swallowed and logged at debug level, so the audit never changes the spawn result; the
		/// last argument reports success as created &gt; 0.
		/// </summary>
		private static void AuditSpawn(string actor, HexSpawnRequest request, int created)
		{
			try
			{
				if (!string.IsNullOrWhiteSpace(actor) && HexSpawnData.Valid(request) && Plugin.Services.Capabilities.TryResolve<Action<string, string, string, int, int, int, bool, bool>>("cyribex.thing.hex_spawn_audit", HexSpawnData.Version, out var notice) && notice != null)
					notice(actor, request.Kind == HexSpawnKind.Item ? "item" : "creature", request.Prefab, request.Amount, created, request.Level, request.Tamed, created > 0);
			}
			catch { log?.LogDebug("Optional Thing spawn audit unavailable; creation will not retry."); }
		}
		private static OperationExecution<HexSpawnReply> Poll(Work work)
		{
			if (work.Uncertain) return OperationExecution<HexSpawnReply>.RecoveryRequired();
			if (work.Complete) return Reply(work);
			var request = work.Request; Actor actor; string auditActor;
			// If the server, session, profile or character changed, or the prefab registered under
			// the name is no longer the catalog's object, the work finishes with what was already
			// created, and the reply flags it as partial.
			if (!Current(work.Context, work.Net, out actor, out auditActor) || actor.Profile != work.Profile || actor.Id != work.Character ||
				work.Entry.Prefab == null || ZNetScene.instance == null || ZNetScene.instance.GetPrefab(request.Prefab) != work.Entry.Prefab)
				return Finish(work);
			if (budgetFrame != Time.frameCount) { budgetFrame = Time.frameCount; used = 0; }
			while (work.Created < request.Amount && used < 32)
			{
				used++;
				int remaining = request.Amount - work.Created;
				ItemDrop drop = request.Kind == HexSpawnKind.Item ? work.Entry.Prefab.GetComponent<ItemDrop>() : null;
				// Stops the work when the item's shared data is missing, the requested level
				// exceeds its max quality or its max stack is below 1.
				if (request.Kind == HexSpawnKind.Item && (drop?.m_itemData?.m_shared == null || request.Level > drop.m_itemData.m_shared.m_maxQuality || drop.m_itemData.m_shared.m_maxStackSize < 1))
					return Finish(work);
				// Each object appears 2 units ahead of the actor's current facing and 1 unit up,
				// all at identity rotation.
				var position = actor.Position + actor.Rotation * Vector3.forward * 2f + Vector3.up;
				if (!Finite(position)) return Finish(work);
				try
				{
					var spawned = UnityEngine.Object.Instantiate(work.Entry.Prefab, position, Quaternion.identity);
					var view = spawned.GetComponent<ZNetView>();
					// Throwing here goes to the catch below, so a spawn the host does not own
					// marks the work Uncertain.
					if (view == null || !view.IsValid() || !view.IsOwner()) throw new InvalidOperationException("Native spawn ownership unavailable.");
					if (request.Kind == HexSpawnKind.Item)
					{
						var item = spawned.GetComponent<ItemDrop>();
						// Items are split into full stacks: an amount of 250 with a max stack of
						// 100 gives drops of 100, 100 and 50, using three budget units.
						int stack = Math.Min(remaining, drop.m_itemData.m_shared.m_maxStackSize);
						/* Persist the stack authorized by catalog and keep complete exact-batch identity without inflating ObjectDB. */
						item.m_itemData.m_stack = stack;
						item.m_itemData.m_quality = request.Level;
						item.m_itemData.m_durability = item.m_itemData.GetMaxDurability();
						item.m_itemData.m_cheated = true;
						// Only inventory-bound requests tag the drop with receipt, profile and
						// stack for later matching.
						if (request.Inventory)
						{ var zdo = view.GetZDO(); zdo.Set(ReceiptField, work.Receipt); zdo.Set(ActorField, work.Profile); zdo.Set(StackField, stack); }
						item.Save();
						work.Created += stack;
					}
					else
					{
						var character = spawned.GetComponent<Character>();
						character.SetLevel(request.Level);
						if (request.Tamed)
						{
							var tameable = spawned.GetComponent<Tameable>();
							if (tameable == null || spawned.GetComponent<MonsterAI>() == null) throw new InvalidOperationException("Native tame contract unavailable.");
							tameable.Tame();
							if (!character.IsTamed()) throw new InvalidOperationException("Native tame did not complete.");
						}
						// Each creature counts as one created unit.
						work.Created++;
					}
				}
				catch
				{
					// Objects already instantiated are left in place; from now on Poll and Recover
					// return RecoveryRequired for this work.
					work.Uncertain = true;
					log?.LogWarning("Hex spawn initialization is uncertain; native objects preserved and creation will not retry.");
					return OperationExecution<HexSpawnReply>.RecoveryRequired();
				}
			}
			// When the budget ran out first, the caller receives a continuation that resumes this
			// same work next time.
			if (work.Created != request.Amount) return OperationExecution<HexSpawnReply>.Pending(() => Poll(work));
			return Finish(work);
		}
		private static bool Finite(Vector3 value)
		{
			return !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) &&
				!float.IsInfinity(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
		}
		/// <summary>
		/// The reply's third value is true whenever fewer units were created than requested.
		/// </summary>
		private static OperationExecution<HexSpawnReply> Reply(Work work) => OperationExecution<HexSpawnReply>.Success(new HexSpawnReply(work.Receipt, work.Created, work.Created != work.Request.Amount));
		private static OperationExecution<HexSpawnReply> Finish(Work work)
		{
			work.Complete = true;
			if (!work.Audited) { work.Audited = true; AuditSpawn(work.AuditActor, work.Request, work.Created); }
			return Reply(work);
		}
		/// <summary>
		/// Finishes a known, certain work with its current count and no further creation; an
		/// unknown identity, such as after Shutdown cleared works, requires recovery.
		/// </summary>
		private static OperationExecution<HexSpawnReply> Recover(RequestIdentity identity)
		{
			if (!works.TryGetValue(identity, out var work) || work.Uncertain) return OperationExecution<HexSpawnReply>.RecoveryRequired();
			return Finish(work);
		}
		internal static void Shutdown()
		{
			operation?.Dispose(); operation = null; works.Clear(); log = null; budgetFrame = -1; used = 0;
		}
	}
}

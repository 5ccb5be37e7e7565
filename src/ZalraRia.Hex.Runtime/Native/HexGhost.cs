/*
 * Keeps a server-side table of Ghost Mode grants keyed by peer id and character, and mirrors it to
 * remote clients. On the server, Tick runs ServerTick: it follows the host's own toggle, sweeps
 * stale or refused grants every quarter second, and publishes revisioned snapshots to ready peers
 * while tracking delivery per peer. Remote clients ask for grants through the request operation,
 * which Decide answers on the server, and Receive takes the pushed sets into the client view. Each
 * tick clears the state of whichever role is not active, and a new session generation discards the
 * active side's state. Tick does nothing until Initialize has registered the operation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
using ZalraRia.Hex.Ghost;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;
using CyribexPlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Hex.Runtime.Native;

// Server-authoritative Ghost Mode grants. A client asks for a grant bound to its character, the
// server decides and records it, and the granted set is pushed to every ready peer through a
// dedicated fire-and-forget command.
internal static class HexGhost
{
	internal const string OperationId = "cyribex.hex.ghost";
	internal const string SetCommandId = "cyribex.hex.ghost.set";

	/// <summary>
	/// Registry key for the host's own grant. It is not numeric, so FindPeer and the revoke notice
	/// never resolve it to a peer, and the sweep keeps it unconditionally.
	/// </summary>
	private const string HostPeer = "host";
	/// <summary>
	/// Interval between validity sweeps, so grants are re-checked at most four times a second.
	/// </summary>
	private const double SweepSeconds = 0.25;

	private static IDisposable? operation;
	private static IDisposable? command;

	// Server authority -----------------------------------------------------------------------
	private static readonly GhostRegistry registry = new();
	private static readonly GhostPublisher publisher = new();
	private static readonly GhostVanillaGrace vanillaGrace = new();
	/// <summary>
	/// At most one outstanding push per peer id, together with the revision it carried; Publish
	/// skips peers that already have an entry here.
	/// </summary>
	private static readonly Dictionary<string, (long Revision, Task<OperationResult<bool>> Task)> pushes = new(StringComparer.Ordinal);
	/// <summary>
	/// Scratch lists reused across ticks and cleared before each use.
	/// </summary>
	private static readonly List<string> peerIds = [];
	private static readonly List<string> settled = [];
	/// <summary>
	/// -1 means no generation has been adopted; the reset methods return these to -1.
	/// </summary>
	private static long serverGeneration = -1, clientGeneration = -1;

	// Protocol version a peer must advertise for Hex.
	private static readonly Version PeerProtocol = new(1, 0);

	// Client view ----------------------------------------------------------------------------
	private static readonly GhostView view = new();
	private static readonly GhostRequester requester = new();
	/// <summary>
	/// In-flight client request; ClientTick waits for it to finish before it asks the requester for
	/// another verb.
	/// </summary>
	private static Task<OperationResult<GhostAnswer>>? request;
	private static CyribexLog? log;

	// Registers the request operation and the set command.
	internal static void Initialize(ProductRegistration registration, ManualLogSource logger)
	{
		log = CyribexLog.For(logger, "Hex");

		// Decide answers grant requests on the server; Receive handles the pushed sets on clients.
		operation = CyribexPlugin.Services.Operations.Register(registration,
			new OperationDescriptor(OperationId, new Version(1, 0)), new RequestCodec(), Decide);
		command = CyribexPlugin.Services.PeerCommands.Register(registration,
			new OperationDescriptor(SetCommandId, new Version(1, 0)), new SetCodec(), Receive);
	}

	internal static void Shutdown()
	{
		operation?.Dispose();
		operation = null;
		command?.Dispose();
		command = null;
		// Both sides are cleared so that a later Initialize starts from empty state.
		ResetServer();
		ResetClient();
		log = null;
	}

	// Mediator API ----------------------------------------------------------------------------

	// True when `player` holds a Ghost Mode grant: the server reads its registry, a client the
	// last set the server pushed.
	internal static bool Honours(Player? player)
	{
		if (player == null)
		{
			return false;
		}

		var net = ZNet.instance;
		var server = net != null && net.IsServer();

		// For the local player, their own toggle must be on first. On the server, only the vanilla
		// policy then decides, because ServerTick keeps the host's registry entry in step with
		// that toggle.
		if (player == Player.m_localPlayer)
		{
			if (!HexMovement.On(player, "ghost_mode"))
			{
				return false;
			}

			return server ? !VanillaBlocked() : view.Contains(Key(player));
		}

		// An empty table answers false before a key is computed.
		if (server ? registry.Count == 0 : view.Count == 0)
		{
			return false;
		}

		var key = Key(player);
		return server ? registry.Contains(key) : view.Contains(key);
	}

	// Runs every frame and drives the server or the client side, depending on the role.
	internal static void Tick()
	{
		// Null before Initialize and after Shutdown.
		if (operation == null)
		{
			return;
		}

		var now = Time.realtimeSinceStartupAsDouble;
		var net = ZNet.instance;
		var session = CyribexPlugin.Session;

		// With no ZNet instance the client branch runs, and ClientTick then clears the client
		// side.
		if (net != null && net.IsServer())
		{
			ResetClient();
			ServerTick(now, net, session);
		}
		else
		{
			ResetServer();
			ClientTick(now, net, session);
		}
	}

	// Authority --------------------------------------------------------------------------------

	private static void ServerTick(double now, ZNet net, SessionSnapshot session)
	{
		// Losing authority clears every grant on each tick until authority returns.
		if (!session.AuthorityReady || !session.IsAuthority)
		{
			ResetServer();
			return;
		}

		if (session.Generation != serverGeneration)
		{
			ResetServer();
			serverGeneration = session.Generation;
		}

		var local = Player.m_localPlayer;
		var key = Key(local);
		var blocked = VanillaBlocked();

		// The host is not a peer: its grant follows its own local toggle.
		if (!blocked && !key.IsNone && HexMovement.On(local, "ghost_mode"))
		{
			if (registry.CanAdmit(HostPeer))
			{
				registry.Grant(HostPeer, key);
			}
		}
		else
		{
			registry.Revoke(HostPeer);
		}

		// nextSweep is 0 after a reset, so the first tick sweeps at once.
		if (now >= nextSweep)
		{
			nextSweep = now + SweepSeconds;

			// Drop grants whose peer left, changed character or is no longer allowed; only a
			// refusal earns the peer a notice.
			var refused = new HashSet<string>(StringComparer.Ordinal);
			// RetainWhere yields the ids it removed. refused is filled only by Valid, for peers
			// that are still present but no longer allowed.
			foreach (var id in registry.RetainWhere((id, key) => id == HostPeer || Valid(net, id, key, blocked, refused)))
			{
				log?.Debug($"Ghost Mode confirmation revoked for peer {id}.");

				if (refused.Contains(id) && long.TryParse(id, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var peer))
				{
					Notify(peer, "ghost_revoked");
				}
			}
		}

		// Publishing runs on every tick, not only on sweep ticks.
		Publish(now, net);
	}

	// A grant stays while its peer is still connected with the same character and still allowed.
	private static bool Valid(ZNet net, string id, GhostKey key, bool blocked, HashSet<string> refused)
	{
		var peer = FindPeer(net, id);
		// A peer that is missing, disconnected or on another character fails here without being
		// marked refused, so no notice is sent for it.
		if (peer == null || peer.m_rpc == null || !peer.m_rpc.IsConnected() || Key(peer.m_characterID) != key)
		{
			return false;
		}

		if (!blocked && CyribexMischief.DecideForPeer(peer.m_rpc, MischiefCategory.Movement).Allowed)
		{
			return true;
		}

		refused.Add(id);
		return false;
	}

	// Whether the host's policy towards vanilla peers currently blocks Ghost Mode.
	private static bool VanillaBlocked()
	{
		// Without settings, the default rule applies.
		var policy = Plugin.Settings?.GhostWithVanilla.Value ?? GhostVanillaRule.Default;
		var read = TryReadRefusalPeerPresence(out var any);
		return vanillaGrace.Blocks(policy, read, any, Time.realtimeSinceStartupAsDouble);
	}

	// Returns whether peer presence could be read; `any` says whether a present peer blocks
	// Ghost Mode.
	private static bool TryReadRefusalPeerPresence(out bool any)
	{
		var net = ZNet.instance;

		Func<long, int>? kinds;
		try
		{
			// A failed or throwing lookup leaves kinds null, which selects the vanilla-count
			// fallback below.
			if (!CyribexPlugin.Services.Capabilities.TryResolve<Func<long, int>>("cyribex.peers.kind", PeerKindContract.ContractVersion, out kinds))
			{
				kinds = null;
			}
		}
		catch
		{
			kinds = null;
		}

		if (net != null && net.IsServer() && kinds != null)
		{
			var peers = CyribexPlugin.Services.Sessions.Peers;
			foreach (var peer in net.GetPeers())
			{
				if (peer == null || !peer.IsReady())
				{
					continue;
				}

				// Kind 0 counts as vanilla and 2 as modded; a modded peer is treated as running
				// Hex only if it resolves the Hex protocol. The first blocking peer ends the scan.
				var kind = PeerKindContract.Read(kinds, peer.m_uid);
				var modded = kind == 2;
				var hex = modded && peers.Resolve(peer.m_uid.ToString(CultureInfo.InvariantCulture), "com.cyribex.hex", PeerProtocol);
				if (GhostVanillaRule.BlocksForPeer(kind == 0, modded, hex))
				{
					any = true;
					return true;
				}
			}

			any = false;
			return true;
		}

		Func<int>? count;
		try
		{
			if (!CyribexPlugin.Services.Capabilities.TryResolve<Func<int>>("cyribex.peers.vanillacount", VanillaPeersContract.ContractVersion, out count))
			{
				count = null;
			}
		}
		catch
		{
			count = null;
		}

		// The returned result reflects only whether the count contract could be read. On the
		// server, any ready peer that lacks the Hex protocol also sets any, even when the count
		// was unreadable.
		var read = VanillaPeersContract.TryReadAny(count, out any);
		if (net != null && net.IsServer())
		{
			var peers = CyribexPlugin.Services.Sessions.Peers;
			any |= net.GetPeers().Any(peer => peer != null && peer.IsReady()
				&& !peers.Resolve(peer.m_uid.ToString(CultureInfo.InvariantCulture), "com.cyribex.hex", PeerProtocol));
		}

		return read;
	}

	// Notices are host-local courtesy announcements; they never enter the replicated grant.
	private static void Notify(long peer, string key)
	{
		if (!CyribexServerNotices.TrySend("com.cyribex.hex", peer,
				HexText.Text(key), ServerNoticePlacement.WorldMessage))
		{
			// A notice that cannot be routed is only logged.
			log?.Debug($"Ghost Mode notice to peer {peer} was not routed.");
		}
	}

	private static void Publish(double now, ZNet net)
	{
		peerIds.Clear();
		foreach (var peer in net.GetPeers())
		{
			if (peer != null && peer.IsReady())
			{
				peerIds.Add(peer.m_uid.ToString(CultureInfo.InvariantCulture));
			}
		}

		// The publisher is given the current set of ready peers on every call.
		publisher.Retain(peerIds);

		// Delivery is recorded only when Send() itself reports success (the Task completing with
		// `true`); `Ok` still means the RPC round-tripped, so that one branch needs no value check.
		if (pushes.Count > 0)
		{
			settled.Clear();
			// Pushes to peers that are no longer ready are dropped without recording any outcome.
			foreach (var id in pushes.Keys)
			{
				if (!peerIds.Contains(id))
				{
					settled.Add(id);
				}
			}

			foreach (var id in settled)
			{
				pushes.Remove(id);
			}

			settled.Clear();
			foreach (var entry in pushes)
			{
				if (entry.Value.Task.IsCompleted)
				{
					settled.Add(entry.Key);
				}
			}

			foreach (var id in settled)
			{
				var push = pushes[id];
				pushes.Remove(id);

				if (push.Task.Status == TaskStatus.RanToCompletion && push.Task.Result.State == OperationState.Success && push.Task.Result.Reply)
				{
					publisher.Delivered(id, push.Revision);
				}
				else
				{
					// A transport fault leaves the peer stale, so it is asked again after the
					// backoff, with a fresh set rather than the one that failed.
					publisher.Failed(id, now);
				}
			}
		}

		// Built lazily, at most once per call, so every peer pushed in the same tick receives the
		// same revision and snapshot.
		GhostSet? set = null;

		foreach (var peer in peerIds)
		{
			// The publisher decides from the peer's state, the registry revision, whether the
			// registry is empty, and the current time.
			if (pushes.ContainsKey(peer) || !publisher.Due(peer, registry.Revision, registry.Count == 0, now))
			{
				continue;
			}

			set ??= new GhostSet(registry.Revision, registry.Snapshot());
			publisher.Sent(peer, set.Revision, now);

		// The message id joins the revision with an ever-increasing counter, for example
		// "ghost-7-42", so repeated pushes of one revision get distinct ids.
		pushes[peer] = (set.Revision, CyribexPlugin.PeerCommandClient.SendAsync<GhostSet, bool>(
			peer, SetCommandId, $"ghost-{set.Revision}-{System.Threading.Interlocked.Increment(ref pushCounter)}",
			set, CancellationToken.None));
		}
	}
	private static long pushCounter;
	private static double nextSweep;

	// Server handler ---------------------------------------------------------------------------

	// The character bound to the sender's peer at receive time is the only identity the grant
	// table accepts.
	private static OperationExecution<GhostAnswer> Decide(AuthorityContext context, (GhostVerb Verb, GhostKey Character) request)
	{
		// The host never asks through this operation; its grant comes from ServerTick.
		if (context.IsLocal)
		{
			return OperationExecution<GhostAnswer>.Rejected("GhostLocalAuthority");
		}

		var net = ZNet.instance;
		var session = CyribexPlugin.Session;
		// Authority also requires ServerTick to have adopted the current generation, so requests
		// that arrive before that are decided without authority.
		var authority = Plugin.Ready && Plugin.Active && net != null && net.IsServer()
			&& session.AuthorityReady && session.IsAuthority
			&& context.Session.Generation == session.Generation
			&& serverGeneration == session.Generation;
		var peer = authority ? FindPeer(net!, context.SenderId) : null;
		var id = peer?.m_uid.ToString(CultureInfo.InvariantCulture);
		// The requested character must equal the character currently bound to the sending peer.
		var claimed = peer != null && Key(peer.m_characterID) == request.Character;
		// Only an On request is checked against the movement policy.
		var preference = peer != null && request.Verb == GhostVerb.On && peer.m_rpc != null
			&& CyribexMischief.DecideForPeer(peer.m_rpc, MischiefCategory.Movement).Allowed;
		var answer = GhostDecision.Decide(request.Verb, authority, claimed, preference,
			id != null && registry.CanAdmit(id), authority && VanillaBlocked());

		if (id != null)
		{
			// Any answer that does not keep a grant revokes a known peer's entry, Off requests
			// included.
			if (answer.Keeps)
			{
				registry.Grant(id, request.Character);
			}
			else
			{
				registry.Revoke(id);
			}
		}

		context.MarkDecisionMade();

		// Not every answer carries a notice key.
		var key = GhostNotices.For(answer);
		if (key != null && peer != null)
		{
			Notify(peer.m_uid, key);
		}

		log?.Debug($"Ghost Mode request from peer {id ?? context.SenderId}: {request.Verb} -> {answer}.");
		return OperationExecution<GhostAnswer>.Success(answer);
	}

	// Client handlers --------------------------------------------------------------------------

	private static OperationExecution<bool> Receive(PeerCommandContext context, GhostSet set)
	{
		var net = ZNet.instance;
		// Sets are accepted only from a verified server connection on a non-server.
		if (context.IsLocal || !context.ServerConnectionVerified || net == null || net.IsServer())
		{
			return OperationExecution<bool>.Rejected("GhostSetUnverified");
		}

		var generation = CyribexPlugin.Session.Generation;
		if (context.Session.Generation != generation)
		{
			return OperationExecution<bool>.Rejected("GhostSetStale");
		}

		// A set from a newer generation resets the view and request state and adopts that
		// generation, so ClientTick does not reset it again.
		if (view.Generation != generation)
		{
			view.Reset(generation);
			requester.Reset();
			request = null;
			clientGeneration = generation;
		}

		context.MarkDecisionMade();
		view.Accept(generation, set.Revision, set.Keys.ToArray());
		// The true reply is what lets the server record the revision as delivered.
		return OperationExecution<bool>.Success(true);
	}

	private static void ClientTick(double now, ZNet? net, SessionSnapshot session)
	{
		// Only a remote client whose server peer is ready and connected keeps client state.
		if (net == null || session.Role != SessionRole.RemoteClient || !session.AuthorityReady || !Connected(net))
		{
			ResetClient();
			return;
		}

		if (clientGeneration != session.Generation)
		{
			view.Reset(session.Generation);
			requester.Reset();
			request = null;
			clientGeneration = session.Generation;
		}

		if (request != null)
		{
			if (!request.IsCompleted)
			{
				return;
			}

			var task = request;
			request = null;
			// Success counts as ok whatever answer the reply holds.
			var ok = task.Status == TaskStatus.RanToCompletion && task.Result.State == OperationState.Success;
			requester.Completed(now, ok);
			if (ok)
			{
				log?.Debug($"Ghost Mode answer: {task.Result.Reply}.");
			}
		}

		var local = Player.m_localPlayer;
		var key = Key(local);
		var held = local != null && HexMovement.On(local, "ghost_mode");
		// For example "X|admin"; passed to the requester together with the other facts.
		var fact = $"{CyribexMischief.Policy}|{(session.IsAdmin ? "admin" : "player")}";
		// view.Contains tells the requester whether the server's last pushed set already lists
		// this character.
		var next = requester.Next(now, new GhostRequestFacts(session.Generation, key, held, view.Contains(key), fact));
		if (next.HasValue)
		{
			request = CyribexPlugin.RequestClient.InvokeAsync<(GhostVerb, GhostKey), GhostAnswer>(
				OperationId, (next.Value, key), CancellationToken.None);
		}
	}

	// Transport values ------------------------------------------------------------------------
	private sealed class RequestCodec : IOperationCodec<(GhostVerb Verb, GhostKey Character), GhostAnswer>
	{
		public byte[] EncodeRequest((GhostVerb Verb, GhostKey Character) request) => GhostWire.EncodeRequest(request.Verb, request.Character);
		public (GhostVerb Verb, GhostKey Character) DecodeRequest(byte[] bytes) => GhostWire.DecodeRequest(bytes);
		public byte[] EncodeReply(GhostAnswer reply) => GhostWire.EncodeAnswer(reply);
		public GhostAnswer DecodeReply(byte[] bytes) => GhostWire.DecodeAnswer(bytes);
	}

	private sealed class SetCodec : IOperationCodec<GhostSet, bool>
	{
		public byte[] EncodeRequest(GhostSet request) => GhostWire.EncodeSet(request.Revision, request.Keys.ToArray());
		public GhostSet DecodeRequest(byte[] bytes) => GhostWire.DecodeSet(bytes);
		/// <summary>
		/// EncodeAck takes no value, so the bool the sender receives comes only from DecodeAck.
		/// </summary>
		public byte[] EncodeReply(bool reply) => GhostWire.EncodeAck();
		public bool DecodeReply(byte[] bytes) => GhostWire.DecodeAck(bytes);
	}

	// Native state -----------------------------------------------------------------------------
	private static ZNetPeer? FindPeer(ZNet net, string id)
	{
		// Non-numeric ids such as HostPeer give null, and only ready peers match.
		if (!long.TryParse(id, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var uid))
		{
			return null;
		}

		return net.GetPeers().FirstOrDefault(peer => peer != null && peer.IsReady() && peer.m_uid == uid);
	}

	private static bool Connected(ZNet net)
	{
		var server = net.GetServerPeer();
		return server != null && server.IsReady() && server.m_rpc != null && server.m_rpc.IsConnected();
	}

	private static GhostKey Key(Player? player)
	{
		var nview = player?.m_nview;
		// A player without a valid net view maps to the default key, as ZDOID.None does below.
		return nview != null && nview.IsValid() ? Key(nview.GetZDO().m_uid) : default;
	}

	private static GhostKey Key(ZDOID id) => id == ZDOID.None ? default : new GhostKey(id.UserID, id.ID);

	private static void ResetServer()
	{
		// The grace state is cleared on every call, even when the rest of the state is already
		// empty.
		vanillaGrace.Reset();

		if (serverGeneration == -1 && registry.Count == 0 && pushes.Count == 0)
		{
			return;
		}

		registry.Clear();
		publisher.Clear();
		pushes.Clear();
		serverGeneration = -1;
		nextSweep = 0;
	}

	private static void ResetClient()
	{
		if (clientGeneration == -1 && view.Count == 0 && request == null)
		{
			return;
		}

		view.Reset(-1);
		requester.Reset();
		request = null;
		clientGeneration = -1;
	}
}

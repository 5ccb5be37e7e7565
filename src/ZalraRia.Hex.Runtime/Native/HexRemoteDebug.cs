/*
 * Runs three area debug actions (kill, clear drops, tame) and a stop-event action on the server,
 * and carries them out on the clients that own each target. A client calls Request or
 * RequestEvent, and Tick later shows the result. The server's Start checks the caller with
 * Current, scans nearby ZDOs, and groups the targets by owner into a plan. Poll then sends one
 * owner command per batch. Each owner runs ApplyOwner, and its replies are added to a tally.
 * Server jobs live in the works table until the session changes, and the client keeps one pending
 * request in static fields that ResetClient clears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using static ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Hex.Runtime.Native
{
  internal static class HexRemoteDebug
  {
    /// <summary>
    /// How Classify sorts a prefab for an action; None means the object is ignored.
    /// </summary>
    private enum Kind
    {
      None,
      Creature,
      Spawner,
      Drop
    }

    /// <summary>
    /// Server-side state for one accepted area request, keyed in works by the request identity.
    /// Peer, Rpc, Socket and Platform are captured at Start so SameConnection can tell whether the
    /// same connection is still asking before dispatch. Token is a fresh GUID in "N" form that
    /// prefixes each batch's command id. Started uses real time and drives the 30-second stale
    /// pruning in Start.
    /// </summary>
    private sealed class Work
    {
      internal AuthorityContext Context;
      internal HexOwnerAction Action;
      internal List<Sent> Sent = new();
      internal Actor Actor;
      internal ZNet Net;
      internal ZNetPeer Peer;
      internal ZRpc Rpc;
      internal object Socket;
      internal string Platform = "";
      internal string Token = Guid.NewGuid().ToString("N");
      internal HexOwnerPlan Plan;
      internal HexOwnerTally Tally;
      internal Vector3 Center;
      internal bool Dispatched;
      internal bool Complete;
      internal bool Uncertain;
      internal float Radius;
      internal float Started = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Snapshot of the requesting character taken by Current; StillAllowed compares its Id and
    /// Profile before dispatch.
    /// </summary>
    private sealed class Actor
    {
      internal ZDOID Id;
      internal long Profile;
      internal Vector3 Position;
    }

    /// <summary>
    /// One dispatched owner batch: the send task and the number of target ids it carried, so the
    /// tally can count a failed batch's targets.
    /// </summary>
    private sealed class Sent
    {
      internal Task<OperationResult<HexOwnerReply>> Task;
      internal int Size;
    }

    /// <summary>
    /// Registration handles from Initialize. Slots 0 to 2 hold the kill, drops and tame operations,
    /// and slot 3 holds the event operation. Shutdown disposes each one.
    /// </summary>
    private static readonly IDisposable[] operations = new IDisposable[4];
    private static IDisposable ownerCommand;
    /// <summary>
    /// Server jobs, cleared by EnsureSession whenever the session generation or the ZNet instance
    /// changes.
    /// </summary>
    private static readonly Dictionary<RequestIdentity, Work> works = new();
    private static ManualLogSource log;
    /// <summary>
    /// The client's single in-flight request; while it is non-null, Begin reports busy.
    /// </summary>
    private static Task<OperationResult<HexKillReply>> pending;
    private static HexOwnerAction pendingAction;
    private static bool pendingEvent;
    private static CancellationTokenSource cancel;
    private static Player clientActor;
    private static long clientProfile;
    private static ZDOID clientCharacter;
    private static ZNet clientNet;
    private static ZNet serverNet;
    /// <summary>
    /// Maps an action to its registered operation name; any action other than Drops or Kill falls
    /// through to tame.
    /// </summary>
    private static string OperationFor(HexOwnerAction action) =>
      action == HexOwnerAction.Drops ? "cyribex.hex.debug_drops" :
      action == HexOwnerAction.Kill ? "cyribex.hex.debug_kill" :
      "cyribex.hex.debug_tame";

    /// <summary>
    /// Builds rejection codes such as "KillBusy" or "DropsLimit"; Tick only looks for a "Limit"
    /// suffix or the exact "RadiusInvalid".
    /// </summary>
    private static string Code(HexOwnerAction action, string suffix) =>
      (action == HexOwnerAction.Drops ? "Drops" :
      action == HexOwnerAction.Kill ? "Kill" :
      "Tame") + suffix;

    /// <summary>
    /// Registers the four server operations and the peer command that owners receive. The area
    /// operations all use Start and Recover, with the action bound in through a lambda.
    /// </summary>
    internal static void Initialize(ProductRegistration registration, ManualLogSource logger)
    {
      log = logger;
      Version version = HexKillData.Version;
      operations[0] = Services.Operations.Register(registration,
        new OperationDescriptor("cyribex.hex.debug_kill", version),
        new Codec(), (context, request) => Start(context, request, HexOwnerAction.Kill), Recover);
      operations[1] = Services.Operations.Register(registration,
        new OperationDescriptor("cyribex.hex.debug_drops", version),
        new Codec(), (context, request) => Start(context, request, HexOwnerAction.Drops), Recover);
      operations[2] = Services.Operations.Register(registration,
        new OperationDescriptor("cyribex.hex.debug_tame", version),
        new Codec(), (context, request) => Start(context, request, HexOwnerAction.Tame), Recover);
      operations[3] = Services.Operations.Register(registration,
        new OperationDescriptor("cyribex.hex.debug_event", version),
        new EventCodec(), StopEvent, RecoverEvent);
      ownerCommand = Services.PeerCommands.Register(registration, new OperationDescriptor(
        "cyribex.hex.debug_owner", HexOwnerData.Version), new OwnerCodec(), ApplyOwner);
    }

    /// <summary>
    /// True only when no component is NaN or infinite; Current uses it so no later range test runs
    /// on an unusable position.
    /// </summary>
    private static bool Finite(Vector3 value) =>
      !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
      !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
      !float.IsNaN(value.z) && !float.IsInfinity(value.z);

    /// <summary>
    /// Decides whether a request may run right now and, if so, produces the acting character. The
    /// plugin, server role, product, authority, generation and world id must all match the
    /// context's session. A local caller must own the local player and pass the local combat
    /// mischief decision. A remote caller's SenderId must parse to the uid of a ready, connected
    /// peer with a host name. The peer must pass HexToolAccess, and its character ZDO must exist,
    /// be alive and be owned by that peer. On any failure it returns false with actor and peer left
    /// null.
    /// </summary>
    private static bool Current(AuthorityContext context, out Actor actor, out ZNetPeer peer)
    {
      actor = null; peer = null;
      ZNet net = ZNet.instance;
      SessionSnapshot session = Session;
      if (!Plugin.Ready || !Plugin.Active || Plugin.Settings?.Enabled.Value != true || net == null || !net.IsServer() ||
          !CyribexAuthority.ProductActive("com.cyribex.hex", out _) ||
          !session.AuthorityReady || !session.IsAuthority ||
          context.Session.Generation != session.Generation || context.Session.WorldId != session.WorldId) return false;
      if (context.IsLocal)
      {
        Player local = Player.m_localPlayer;
        if (!HexMovement.Owned(local) || !Finite(local.transform.position) ||
            !CyribexMischief.Decide("com.cyribex.hex", MischiefCategory.Combat).Allowed) return false;
        actor = new Actor { Id = local.m_nview.GetZDO().m_uid, Profile = local.GetPlayerID(), Position = local.transform.position };
        return true;
      }
      // For a remote caller, peer stays null until this point, so a local request always leaves
      // peer null; SameConnection depends on that.
      if (!long.TryParse(context.SenderId, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long uid)) return false;
      peer = net.GetPeers().FirstOrDefault(p => p != null && p.IsReady() && p.m_uid == uid && p.m_rpc != null && p.m_rpc.IsConnected());
      string platform = peer?.m_socket?.GetHostName();
      if (peer == null || string.IsNullOrWhiteSpace(platform) || ZDOMan.instance == null) return false;
      var mischief = CyribexMischief.DecideForPeer(peer.m_rpc, MischiefCategory.Combat);
      if (!HexToolAccess.Allows(context.IsAdmin && net.IsAdmin(platform), AdminPermissionLink.Has(platform, "world"),
          mischief.Allowed, mischief.Reason == ConfigBlockReason.NotHost, true)) return false;
      ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
      if (zdo == null || zdo.m_uid != peer.m_characterID || zdo.GetBool(ZDOVars.s_dead, false) ||
          zdo.GetOwner() != peer.m_uid) return false;
      long profile = zdo.GetLong(ZDOVars.s_playerID, 0L);
      // Uses the live instance's transform when the object is loaded, and otherwise the stored ZDO
      // position.
      Vector3 position = ZNetScene.instance?.FindInstance(zdo)?.transform.position ?? zdo.GetPosition();
      // A declared ActorId is only enforced when it parses as a number; in that case it must equal
      // the character's player id.
      if (profile == 0L || !Finite(position) || (long.TryParse(context.ActorId, NumberStyles.AllowLeadingSign,
          CultureInfo.InvariantCulture, out long declared) && declared != profile)) return false;
      actor = new Actor { Id = zdo.m_uid, Profile = profile, Position = position };
      return true;
    }

    /// <summary>
    /// Drops only match prefabs with ItemDrop. For the other actions, pieces and players are
    /// excluded first, then any Character counts as a creature. A spawner needs both SpawnArea and
    /// Destructible and never qualifies for Tame.
    /// </summary>
    private static Kind Classify(GameObject prefab, HexOwnerAction action)
    {
      if (prefab == null) return Kind.None;
      if (action == HexOwnerAction.Drops)
        return prefab.GetComponent<ItemDrop>() != null ? Kind.Drop : Kind.None;
      if (prefab.GetComponent<Piece>() != null || prefab.GetComponent<Player>() != null) return Kind.None;
      if (prefab.GetComponent<Character>() != null) return Kind.Creature;
      return action != HexOwnerAction.Tame && prefab.GetComponent<SpawnArea>() != null &&
        prefab.GetComponent<Destructible>() != null ? Kind.Spawner : Kind.None;
    }

    /// <summary>
    /// Gathers target ids and their current owners within radius of center. Returns an empty list
    /// when the managers are missing or the radius is invalid.
    /// </summary>
    private static List<HexOwnedTarget> Scan(HexOwnerAction action, Vector3 center, float radius)
    {
      var objects = new List<ZDO>(); var candidates = new List<HexOwnedTarget>();
      ZDOMan zdos = ZDOMan.instance; ZNetScene scene = ZNetScene.instance;
      if (zdos == null || scene == null || !HexOwnerData.ValidRadius(radius)) return candidates;
      Vector2s zone = ZoneSystem.GetZone(center);
      // Zone rings to search around the center zone. For example, a radius equal to one zone size
      // gives ceil(1)+1 = 2 rings, a 5×5 block of 25 zones. Zones with an index outside -256 to
      // 255 on either axis are skipped.
      int rings = Mathf.CeilToInt(radius / ZoneSystem.c_ZoneSize) + 1;
      HashSet<ZoneSystem.SectorIndex> distant = new();
      for (int x = zone.x - rings; x <= zone.x + rings; x++)
        for (int y = zone.y - rings; y <= zone.y + rings; y++)
          if (x >= -256 && x < 256 && y >= -256 && y < 256) zdos.FindObjects(new Vector2s(x, y), objects, distant);
      // Caches the classification per prefab hash so each prefab's components are inspected once
      // per scan.
      var kinds = new Dictionary<int, Kind>();
      foreach (ZDO zdo in objects)
      {
        if (zdo == null) continue;
        int prefab = zdo.GetPrefab();
        if (!kinds.TryGetValue(prefab, out Kind kind)) kinds[prefab] = kind = Classify(scene.GetPrefab(prefab), action);
        if (kind == Kind.None) continue;
        Vector3 target = zdo.GetPosition();
        if (!HexOwnerData.Within(center.x, center.y, center.z, target.x, target.y, target.z, radius)) continue;
        // Creatures that are already tamed are never targeted, whatever the action.
        if (kind == Kind.Creature && zdo.GetBool(ZDOVars.s_tamed, false)) continue;
        candidates.Add(new HexOwnedTarget(zdo.GetOwner(),
          new HexTargetId(zdo.m_uid.UserID, zdo.m_uid.ID)));
      }
      return candidates;
    }

    /// <summary>
    /// Drops all server jobs when the session generation or the ZNet instance changes, so Recover
    /// cannot return a result from an earlier session. Both Start and Tick call it.
    /// </summary>
    private static void EnsureSession()
    {
      if (serverGeneration != Session.Generation || serverNet != ZNet.instance)
      {
        works.Clear(); serverGeneration = Session.Generation; serverNet = ZNet.instance;
      }
    }

    /// <summary>
    /// Stop-event handler. A request sent without confirmation is rejected. With no active event it
    /// reports success with a zero reply. If resetting the event throws, it returns
    /// RecoveryRequired and does not try again.
    /// </summary>
    private static OperationExecution<HexKillReply> StopEvent(AuthorityContext context, bool confirmed)
    {
      if (!confirmed || !Current(context, out _, out _))
        return OperationExecution<HexKillReply>.Rejected("EventDenied");
      RandEventSystem events = RandEventSystem.instance;
      if (events == null) return OperationExecution<HexKillReply>.Rejected("EventUnavailable");
      // Marks the decision before acting on the event, so anything after this point is reported as
      // a result, not a rejection.
      context.MarkDecisionMade();
      if (events.GetCurrentRandomEvent() == null)
        return OperationExecution<HexKillReply>.Success(new HexKillReply(0, 0, 0));
      try { events.ResetRandomEvent(); }
      catch { log?.LogWarning("Hex stop-event did not finish; no retry will run."); return OperationExecution<HexKillReply>.RecoveryRequired(); }
      return OperationExecution<HexKillReply>.Success(new HexKillReply(1, 1, 0));
    }
    /// <summary>
    /// Event requests keep no record, so recovery can never rebuild a result.
    /// </summary>
    private static OperationExecution<HexKillReply> RecoverEvent(RequestIdentity identity) =>
      OperationExecution<HexKillReply>.RecoveryRequired();
    /// <summary>
    /// Entry point for area requests. Checks authority and radius, prunes the jobs table, enforces
    /// capacity, plans, records the job and polls it once at once.
    /// </summary>
    private static OperationExecution<HexKillReply> Start(AuthorityContext context, HexAreaRequest request, HexOwnerAction action)
    {
      EnsureSession();
      if (!Current(context, out Actor actor, out ZNetPeer peer))
        return OperationExecution<HexKillReply>.Rejected(Code(action, "Denied"));
      if (!HexOwnerData.ValidRadius(request.Radius)) return OperationExecution<HexKillReply>.Rejected("RadiusInvalid");
      // Incomplete jobs older than 30 seconds of real time are dropped so they stop counting
      // toward the busy limits.
      foreach (RequestIdentity identity in works.Where(pair => !pair.Value.Complete && Time.realtimeSinceStartup - pair.Value.Started > 30f).Select(pair => pair.Key).ToArray())
        works.Remove(identity);
      // At 256 entries, removes just enough completed jobs to get back to 255. For example, with
      // 256 entries Take(1) removes one completed job. If none are complete, the next check
      // rejects the request as busy.
      if (works.Count >= 256)
        foreach (RequestIdentity identity in works.Where(pair => pair.Value.Complete).Select(pair => pair.Key).Take(works.Count - 255).ToArray()) works.Remove(identity);
      // Rejects the request as busy when the table is full, when four jobs are unfinished, or when
      // this actor already has an unfinished job.
      if (works.Count >= 256 || works.Values.Count(work => !work.Complete) >= 4 ||
          works.Values.Any(work => !work.Complete && work.Context.ActorId == context.ActorId))
        return OperationExecution<HexKillReply>.Rejected(Code(action, "Busy"));
      HexOwnerPlan plan;
      // Any exception from scanning or planning turns into an Unavailable rejection, before
      // anything is recorded or sent.
      try { plan = HexOwnerPlanner.Plan(Scan(action, actor.Position, request.Radius),
        HexKillData.MaxTargets, HexOwnerData.MaxBatch); }
      catch { return OperationExecution<HexKillReply>.Rejected(Code(action, "Unavailable")); }
      if (plan.OverLimit) return OperationExecution<HexKillReply>.Rejected(Code(action, "Limit"));
      if (plan.Unowned > 0)
        log?.LogDebug("Hex remote " + action + ": " + plan.Unowned +
          " candidates have no owner (not loaded by any client) and are left alone.");
      Work work = new()
      {
        Context = context, Action = action, Actor = actor, Net = ZNet.instance, Peer = peer,
        Rpc = peer?.m_rpc, Socket = peer?.m_socket, Platform = peer?.m_socket?.GetHostName() ?? "",
        Plan = plan, Tally = new HexOwnerTally(plan.Targets), Center = actor.Position,
        Radius = request.Radius
      };
      // The job must be stored before Poll runs, so Recover can find it by identity if this
      // execution is interrupted.
      works.Add(context.Identity, work);
      context.MarkDecisionMade();
      return Poll(work);
    }

    /// <summary>
    /// For a local job both peers are null, so only the first reference check applies. A remote job
    /// must still use the same peer object, RPC, socket and host name that were captured at Start.
    /// </summary>
    private static bool SameConnection(Work work, ZNetPeer peer) =>
      ReferenceEquals(peer, work.Peer) && (work.Context.IsLocal || (peer != null && ReferenceEquals(peer.m_rpc, work.Rpc) &&
      ReferenceEquals(peer.m_socket, work.Socket) && ReferenceEquals(peer.m_rpc.GetSocket(), work.Socket) &&
      peer.m_socket.GetHostName() == work.Platform));

    /// <summary>
    /// Checks again, just before dispatch, that the same ZNet instance, connection and character
    /// are still asking and still pass Current.
    /// </summary>
    private static bool StillAllowed(Work work)
    {
      if (!ReferenceEquals(work.Net, ZNet.instance) || !Current(work.Context, out Actor current, out ZNetPeer peer) ||
          !SameConnection(work, peer) ||
          current.Id != work.Actor.Id || current.Profile != work.Actor.Profile) return false;
      return true;
    }

    /// <summary>
    /// Advances a job. It dispatches every batch once, returns Pending with itself as the
    /// continuation until every send task has finished, then records each batch in the tally. An
    /// uncertain tally, or any exception, marks the job Uncertain and Complete and returns
    /// RecoveryRequired. Later calls return that same result.
    /// </summary>
    private static OperationExecution<HexKillReply> Poll(Work work)
    {
      if (work.Uncertain) return OperationExecution<HexKillReply>.RecoveryRequired();
      if (work.Complete) return Finish(work);
      try
      {
        if (!work.Dispatched)
        {
          // If the caller lost access before dispatch, the job finishes without sending anything
          // and reports every target as not done.
          if (!StillAllowed(work)) return Finish(work);
          // Set before any send, so a throw partway through the batches still counts the job as
          // dispatched, and Recover will not finish it.
          work.Dispatched = true;
          int index = 0;
          foreach (HexOwnerBatch batch in work.Plan.Batches)
          {
            HexOwnerCommand command = new(work.Action, work.Center.x, work.Center.y, work.Center.z,
              work.Radius, batch.Ids);
            // Each batch goes to its owner's uid under the id token:index, which gives every batch
            // of a job its own command id.
            work.Sent.Add(new Sent { Size = batch.Ids.Count, Task = PeerCommandClient.SendAsync<
              HexOwnerCommand, HexOwnerReply>(batch.Owner.ToString(CultureInfo.InvariantCulture),
              "cyribex.hex.debug_owner", work.Token + ":" + index++, command, CancellationToken.None) });
          }
        }
        if (work.Sent.Any(sent => !sent.Task.IsCompleted))
          return OperationExecution<HexKillReply>.Pending(() => Poll(work));
        foreach (Sent sent in work.Sent)
        {
          // Only a finished task with Success adds the owner's reply. Rejected counts the batch as
          // refused, and a fault, cancellation or other state counts it as unknown.
          if (sent.Task.Status == TaskStatus.RanToCompletion && sent.Task.Result.State == OperationState.Success)
            work.Tally.Record(sent.Size, HexBatchState.Completed, sent.Task.Result.Reply);
          else if (sent.Task.Status == TaskStatus.RanToCompletion && sent.Task.Result.State == OperationState.Rejected)
            work.Tally.Record(sent.Size, HexBatchState.Refused, default);
          else work.Tally.Record(sent.Size, HexBatchState.Unknown, default);
        }
        work.Sent.Clear();
        if (work.Tally.Uncertain) throw new InvalidOperationException("Owner outcome uncertain.");
      }
      catch
      {
        work.Uncertain = true;
        work.Complete = true;
        log?.LogWarning("Hex remote " + work.Action + " dispatch is uncertain; native state preserved and no retry will run.");
        return OperationExecution<HexKillReply>.RecoveryRequired();
      }
      return Finish(work);
    }

    /// <summary>
    /// Completes a job. An undispatched job replies with the planned target count in the first and
    /// third positions and zero in the second. A dispatched one replies with the tally's totals.
    /// </summary>
    private static OperationExecution<HexKillReply> Finish(Work work)
    {
      work.Complete = true;
      return OperationExecution<HexKillReply>.Success(work.Dispatched ? work.Tally.Reply :
        new HexKillReply(work.Plan.Targets, 0, work.Plan.Targets));
    }

    /// <summary>
    /// Rebuilds a result only for a known job that is not uncertain and is either complete or never
    /// dispatched. A job still in flight, or one Uncertain, needs recovery.
    /// </summary>
    private static OperationExecution<HexKillReply> Recover(RequestIdentity identity) =>
      works.TryGetValue(identity, out Work work) && !work.Uncertain && (work.Complete || !work.Dispatched) ?
        Finish(work) : OperationExecution<HexKillReply>.RecoveryRequired();

    /// <summary>
    /// Runs on whichever process owns the targets, whether it is the local host or a client whose
    /// server link is verified. Applies each target id in order and replies with the applied count
    /// and the rest. A throw partway through returns RecoveryRequired; targets already handled stay
    /// changed.
    /// </summary>
    private static OperationExecution<HexOwnerReply> ApplyOwner(
      PeerCommandContext context, HexOwnerCommand command)
    {
      ConfigBlockReason block;
      if (!((context.IsLocal || context.ServerConnectionVerified) && Plugin.Ready && Plugin.Active &&
          Plugin.Settings?.Enabled.Value == true && CyribexAuthority.ProductActive("com.cyribex.hex", out block) &&
          ZDOMan.instance != null && ZNetScene.instance != null))
        return OperationExecution<HexOwnerReply>.Rejected("OwnerUnavailable");
      context.MarkDecisionMade();
      int applied = 0;
      try
      {
        foreach (HexTargetId id in command.Targets)
          if (ApplyOne(command, new ZDOID(id.User, id.Id))) applied++;
      }
      catch
      {
        log?.LogWarning("Hex owner-side " + command.Action + " stopped part way; native state preserved and no retry will run.");
        return OperationExecution<HexOwnerReply>.RecoveryRequired();
      }
      return OperationExecution<HexOwnerReply>.Success(new HexOwnerReply(applied, command.Targets.Count - applied));
    }

    /// <summary>
    /// Range test against the command's center and radius; the owner checks each target's own
    /// transform again here.
    /// </summary>
    private static bool InRange(HexOwnerCommand command, Vector3 position) =>
      HexOwnerData.Within(command.X, command.Y, command.Z, position.x, position.y, position.z, command.Radius);

    /// <summary>
    /// Applies the action to one target. Returns false, with nothing changed, unless this process
    /// owns both the ZDO and a valid loaded view whose ZDO is that same object.
    /// </summary>
    private static bool ApplyOne(HexOwnerCommand command, ZDOID id)
    {
      ZDO zdo = ZDOMan.instance.GetZDO(id);
      if (zdo == null || !zdo.IsOwner()) return false;
      ZNetView view = ZNetScene.instance.FindInstance(zdo);
      if (view == null || !view.IsValid() || !view.IsOwner() || !ReferenceEquals(view.GetZDO(), zdo)) return false;
      if (command.Action == HexOwnerAction.Drops)
      {
        ItemDrop drop = view.GetComponent<ItemDrop>();
        if (drop == null || drop.IsPiece() || !InRange(command, drop.transform.position)) return false;
        Fish fish = drop.GetComponent<Fish>();
        // A fish drop is only removed when it is out of water.
        if (fish != null && !fish.IsOutOfWater()) return false;
        view.Destroy();
        return true;
      }
      Character creature = view.GetComponent<Character>();
      if (creature != null)
      {
        // HexOwnerData.SkipCreature decides on player and tamed status for the action. Pieces,
        // dead creatures, creatures whose view is a different one, and creatures out of range are
        // also skipped.
        if (HexOwnerData.SkipCreature(command.Action, creature.IsPlayer(), creature.IsTamed()) ||
            creature.GetComponent<Piece>() != null || creature.IsDead() || creature.m_nview != view ||
            !InRange(command, creature.transform.position)) return false;
        if (command.Action == HexOwnerAction.Tame) { creature.SetTamed(true); return true; }
        // Any action that reaches this line other than Tame applies one HitData built from 1e10f.
        creature.Damage(new HitData(1e10f)); return true;
      }
      // Tame only applies to creatures, so any other object under Tame counts as not applied.
      if (command.Action == HexOwnerAction.Tame) return false;
      SpawnArea spawner = view.GetComponent<SpawnArea>();
      Destructible destructible = view.GetComponent<Destructible>();
      if (spawner == null || destructible == null || !spawner.gameObject.activeInHierarchy ||
          spawner.GetComponent<Character>() != null || spawner.GetComponent<Piece>() != null ||
          !InRange(command, spawner.transform.position)) return false;
      destructible.Damage(new HitData(1e10f));
      return true;
    }

    /// <summary>
    /// Builds HexText keys, such as the waiting, busy, submitted and refused messages, for each
    /// action.
    /// </summary>
    private static string Key(HexOwnerAction action, string suffix) =>
      (action == HexOwnerAction.Drops ? "debug_drops_" :
      action == HexOwnerAction.Kill ? "debug_kill_" : "debug_tame_") + suffix;

    private sealed class Codec : IOperationCodec<HexAreaRequest, HexKillReply>
    {
      public byte[] EncodeRequest(HexAreaRequest value) => HexKillData.EncodeRequest(value);
      public HexAreaRequest DecodeRequest(byte[] bytes) => HexKillData.DecodeRequest(bytes);
      public byte[] EncodeReply(HexKillReply value) => HexKillData.EncodeReply(value);
      public HexKillReply DecodeReply(byte[] bytes) => HexKillData.DecodeReply(bytes);
    }

    private sealed class EventCodec : IOperationCodec<bool, HexKillReply>
    {
      public byte[] EncodeRequest(bool value) => HexKillData.EncodeEvent(value);
      public bool DecodeRequest(byte[] bytes) => HexKillData.DecodeEvent(bytes);
      public byte[] EncodeReply(HexKillReply value) => HexKillData.EncodeReply(value);
      public HexKillReply DecodeReply(byte[] bytes) => HexKillData.DecodeReply(bytes);
    }

    private sealed class OwnerCodec : IOperationCodec<HexOwnerCommand, HexOwnerReply>
    {
      public byte[] EncodeRequest(HexOwnerCommand value) => HexOwnerData.Encode(value);
      public HexOwnerCommand DecodeRequest(byte[] bytes) => HexOwnerData.Decode(bytes);
      public byte[] EncodeReply(HexOwnerReply value) => HexOwnerData.EncodeReply(value);
      public HexOwnerReply DecodeReply(byte[] bytes) => HexOwnerData.DecodeReply(bytes);
    }

    /// <summary>
    /// A value of -1 means no generation is recorded. ResetClient and Shutdown set these back to
    /// -1.
    /// </summary>
    private static long clientGeneration = -1;
    private static long serverGeneration = -1;
    /// <summary>
    /// Client side: starts one area request and returns the text to show at once. Tick later
    /// delivers the outcome. An invalid radius or a failed send clears the client state again.
    /// </summary>
    internal static string Request(HexOwnerAction action, float radius)
    {
      if (!Begin(out string denied)) return denied == "busy" ? HexText.Text(Key(action, "busy")) : HexText.Text("actions_denied");
      if (!HexOwnerData.ValidRadius(radius)) { ResetClient(); return HexText.Text("debug_radius_invalid"); }
      pendingAction = action;
      pendingEvent = false;
      try
      {
        cancel = new CancellationTokenSource();
        pending = RequestClient.InvokeAsync<HexAreaRequest, HexKillReply>(OperationFor(action),
          new HexAreaRequest(radius), cancel.Token);
        return HexText.Text(Key(action, "waiting"));
      }
      catch { ResetClient(); return HexText.Text("debug_native_uncertain"); }
    }

    /// <summary>
    /// Client side: asks the server to stop the current random event; this request always sends
    /// true as confirmation.
    /// </summary>
    internal static string RequestEvent()
    {
      if (!Begin(out string denied)) return denied == "busy" ? HexText.Text("debug_event_busy") : HexText.Text("actions_denied");
      pendingEvent = true;
      try
      {
        cancel = new CancellationTokenSource();
        pending = RequestClient.InvokeAsync<bool, HexKillReply>("cyribex.hex.debug_event", true, cancel.Token);
        return HexText.Text("debug_event_waiting");
      }
      catch { ResetClient(); return HexText.Text("debug_native_uncertain"); }
    }

    /// <summary>
    /// Refuses when a request is already pending, or when the tools or the world do not allow it.
    /// Otherwise it records the local player, profile, character id, ZNet instance and generation
    /// that Tick checks on each call.
    /// </summary>
    private static bool Begin(out string denied)
    {
      denied = "";
      if (pending != null) { denied = "busy"; return false; }
      if (!HexDebug.Tools || !HexGrantHint.WorldAllowed()) { denied = "denied"; return false; }
      clientActor = Player.m_localPlayer;
      clientProfile = clientActor.GetPlayerID();
      clientCharacter = clientActor.m_nview.GetZDO().m_uid;
      clientNet = ZNet.instance;
      clientGeneration = Session.Generation;
      return true;
    }

    /// <summary>
    /// Per-frame client step. It also keeps the server jobs tied to the session through
    /// EnsureSession. A pending request is dropped without a message if the tools, world
    /// permission, player, profile, character, network instance or session changes. Once the task
    /// finishes, the result becomes a center-screen message.
    /// </summary>
    internal static void Tick()
    {
      EnsureSession();
      if (pending == null) return;
      if (!HexDebug.Tools || !HexGrantHint.WorldAllowed() || !ReferenceEquals(clientActor, Player.m_localPlayer) ||
          clientNet != ZNet.instance || clientGeneration != Session.Generation || clientActor == null ||
          clientActor.GetPlayerID() != clientProfile || clientActor.m_nview.GetZDO().m_uid != clientCharacter)
      { ResetClient(); return; }
      if (!pending.IsCompleted) return;
      string message;
      try
      {
        // A success without a request identity is reported as uncertain, like any state that is
        // neither Success nor Rejected.
        OperationResult<HexKillReply> result = pending.GetAwaiter().GetResult();
        if (pendingEvent)
          message = result.State == OperationState.Success && result.Identity != null ?
            HexText.Text(result.Reply.Submitted > 0 ? "debug_event_submitted" : "debug_event_none") :
            result.State == OperationState.Rejected ? HexText.Text("debug_event_refused") :
            HexText.Text("debug_native_uncertain");
        else message = result.State == OperationState.Success && result.Identity != null ?
          HexText.Format(Key(pendingAction, "submitted"), result.Reply.Submitted, result.Reply.Skipped) :
          result.State == OperationState.Rejected ?
            HexText.Text(result.Code.EndsWith("Limit", StringComparison.Ordinal) ? "debug_remote_limit" :
            result.Code == "RadiusInvalid" ? "debug_radius_invalid" : Key(pendingAction, "refused")) : HexText.Text("debug_native_uncertain");
      }
      catch { message = HexText.Text("debug_native_uncertain"); }
      // Cleared before the message is shown, so a new request can begin right away.
      ResetClient();
      if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true);
    }

    /// <summary>
    /// Cancels and disposes the token source, then clears every client field. A continuation that
    /// runs only on fault reads the abandoned task's exception, so that exception counts as
    /// observed.
    /// </summary>
    private static void ResetClient()
    {
      CancellationTokenSource source = cancel; cancel = null;
      try { source?.Cancel(); } catch { } finally { source?.Dispose(); }
      if (pending != null)
        pending.ContinueWith(task => { _ = task.Exception; }, CancellationToken.None,
          TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
      pending = null; pendingEvent = false; clientActor = null; clientProfile = 0;
      clientCharacter = ZDOID.None; clientNet = null; clientGeneration = -1;
    }

    /// <summary>
    /// Clears the client request, disposes every registration and clears the server jobs and
    /// session tracking.
    /// </summary>
    internal static void Shutdown()
    {
      ResetClient();
      for (int index = 0; index < operations.Length; index++)
      { operations[index]?.Dispose(); operations[index] = null; }
      ownerCommand?.Dispose(); ownerCommand = null;
      works.Clear(); log = null; serverNet = null; serverGeneration = -1;
    }
  }
}

/*
 * Polls the host's admin command with "grant self" from remote clients and stores whether world
 * and spawn grants are held, for WorldAllowed and SpawnAllowed to pass to HexToolAccess.Allows
 * along with the local mischief decision. Tick drives the polling and Read parses each completed
 * answer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;
using CyribexPlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Hex.Runtime.Native;

// Clients ask the host's admin command for their own grants every ten seconds and keep whether
// the world and spawn grants are held. Anything unanswered or unrecognised leaves both off.
internal static class HexGrantHint
{
	internal static bool World, Spawn;

	private static float next;
	private static Task<OperationResult<IReadOnlyList<string>>>? pending;

	internal static bool WorldAllowed()
	{
		var decision = CyribexMischief.Decide("com.cyribex.hex", MischiefCategory.World);
		// The fourth argument says whether the refusal came only from not being the host.
		return HexToolAccess.Allows(false, World, decision.Allowed,
			decision.Reason == ConfigBlockReason.NotHost, false);
	}

	internal static bool SpawnAllowed()
	{
		var decision = CyribexMischief.Decide("com.cyribex.hex", MischiefCategory.Spawning);
		return HexToolAccess.Allows(false, Spawn, decision.Allowed,
			decision.Reason == ConfigBlockReason.NotHost, false);
	}

	internal static void Tick()
	{
		if (!Plugin.Ready || !CyribexPlugin.IsReady)
		{
			World = Spawn = false;
			pending = null;
			return;
		}

		var session = CyribexPlugin.Session;

		// A new session generation clears the previous answer and asks again at once.
		if (generation != session.Generation)
		{
			generation = session.Generation;
			World = Spawn = false;
			next = 0f;
			pending = null;
		}

		// The host and sessions without a ready authority skip polling and keep the current flags.
		if (session.IsAuthority || !session.AuthorityReady)
		{
			return;
		}

		if (pending != null && !pending.IsCompleted)
		{
			return;
		}
		if (pending != null)
		{
			Read(pending);
			pending = null;
		}

		if (UnityEngine.Time.unscaledTime < next)
		{
			return;
		}

		// The next time is set before invoking, so a call that throws also waits ten seconds.
		next = UnityEngine.Time.unscaledTime + 10f;
		try
		{
			pending = CyribexPlugin.RequestClient.InvokeAsync<IReadOnlyList<string>, IReadOnlyList<string>>(
				"cyribex.thing.admin_command", new[] { "grant", "self" }, CancellationToken.None);
		}
		catch
		{
			pending = null;
			World = Spawn = false;
		}
	}

	private static void Read(Task<OperationResult<IReadOnlyList<string>>> task)
	{
		// Both flags are cleared first, so a failed or unmatched answer leaves them off.
		World = Spawn = false;
		if (task.Status != TaskStatus.RanToCompletion)
		{
			return;
		}
		var answer = task.Result;
		if (answer.State != OperationState.Success || answer.Reply == null)
		{
			return;
		}
		const string prefix = "GRANTS\t";
		foreach (var line in answer.Reply)
		{
			if (line == null || !line.StartsWith(prefix, StringComparison.Ordinal))
			{
				continue;
			}
			// Only the first line with the prefix counts; for example "GRANTS\tworld" sets World
			// and leaves Spawn off.
			var payload = line.Substring(prefix.Length);

			// An admin holds every grant.
			if (payload == "admin")
			{
				World = Spawn = true;
				return;
			}

			World = payload.IndexOf("world", StringComparison.Ordinal) >= 0;
			Spawn = payload.IndexOf("spawn", StringComparison.Ordinal) >= 0;
			return;
		}
	}
	/// <summary>
	/// Starts at -1, so the first ready tick whose generation differs clears the state and asks at
	/// once.
	/// </summary>
	private static long generation = -1L;
}

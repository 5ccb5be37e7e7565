// Stand-in for Crucible (the maker's framework): authority operations and peer commands, routed in this
// process through the registered codec and handler; Pending executions are polled from Plugin.Update.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRia.Cyribex.Crucible;

public sealed class OperationDescriptor
{
    public OperationDescriptor(string id, Version version)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("An operation needs an id.", nameof(id));
        Id = id; Version = version ?? throw new ArgumentNullException(nameof(version));
    }

    public string Id { get; }
    public Version Version { get; }
}

public interface IOperationCodec<TRequest, TReply>
{
    byte[] EncodeRequest(TRequest request);
    TRequest DecodeRequest(byte[] bytes);
    byte[] EncodeReply(TReply reply);
    TReply DecodeReply(byte[] bytes);
}

public sealed record RequestIdentity(string SenderId, string RequestId);

public enum OperationState { Success, Rejected, RecoveryRequired, Unavailable, Unreachable, Faulted }

public sealed class OperationResult<T>
{
    internal OperationResult(OperationState state, T reply, RequestIdentity identity, string code)
    {
        State = state; Reply = reply; Identity = identity; Code = code ?? "";
    }

    public OperationState State { get; }
    public T Reply { get; }
    public RequestIdentity Identity { get; }
    public string Code { get; }
}

public sealed class OperationExecution<T>
{
    private OperationExecution(OperationState state, T reply, string code, Func<OperationExecution<T>> poll)
    {
        State = state; Reply = reply; Code = code; Poll = poll;
    }

    internal OperationState State { get; }
    internal T Reply { get; }
    internal string Code { get; }
    internal Func<OperationExecution<T>> Poll { get; }

    public static OperationExecution<T> Success(T reply) => new(OperationState.Success, reply, "", null);
    public static OperationExecution<T> Rejected(string code) => new(OperationState.Rejected, default, code ?? "Rejected", null);
    public static OperationExecution<T> RecoveryRequired() => new(OperationState.RecoveryRequired, default, "RecoveryRequired", null);
    public static OperationExecution<T> Pending(Func<OperationExecution<T>> poll) =>
        new(OperationState.Success, default, "", poll ?? throw new ArgumentNullException(nameof(poll)));
}

public abstract class RequestContext
{
    internal RequestContext(RequestIdentity identity, string actorId, SessionSnapshot session)
    {
        Identity = identity; SenderId = identity.SenderId; ActorId = actorId; Session = session; IsAdmin = session.IsAdmin;
    }

    /// <summary>Every request here comes from this process.</summary>
    public bool IsLocal => true;
    public string SenderId { get; }
    public string ActorId { get; }
    public RequestIdentity Identity { get; }
    public SessionSnapshot Session { get; }
    public bool IsAdmin { get; }
    /// <summary>A local request has no server connection behind it.</summary>
    public bool ServerConnectionVerified => false;
    public bool DecisionMade { get; private set; }
    public void MarkDecisionMade() => DecisionMade = true;
}

public sealed class AuthorityContext : RequestContext
{
    internal AuthorityContext(RequestIdentity identity, string actorId, SessionSnapshot session) : base(identity, actorId, session) { }
}

public sealed class PeerCommandContext : RequestContext
{
    internal PeerCommandContext(RequestIdentity identity, string actorId, SessionSnapshot session) : base(identity, actorId, session) { }
}

public sealed class OperationRegistry
{
    internal readonly Dictionary<string, Router.Handler> Handlers = new(StringComparer.Ordinal);

    public IDisposable Register<TRequest, TReply>(ProductRegistration registration, OperationDescriptor descriptor,
        IOperationCodec<TRequest, TReply> codec, Func<AuthorityContext, TRequest, OperationExecution<TReply>> start,
        Func<RequestIdentity, OperationExecution<TReply>> recover = null) =>
        Router.Add(Handlers, registration, descriptor, codec, start == null ? null : (context, request) => start((AuthorityContext)context, request), recover);
}

public sealed class PeerCommandRegistry
{
    internal readonly Dictionary<string, Router.Handler> Handlers = new(StringComparer.Ordinal);

    public IDisposable Register<TRequest, TReply>(ProductRegistration registration, OperationDescriptor descriptor,
        IOperationCodec<TRequest, TReply> codec, Func<PeerCommandContext, TRequest, OperationExecution<TReply>> handler) =>
        Router.Add(Handlers, registration, descriptor, codec, handler == null ? null : (context, request) => handler((PeerCommandContext)context, request), null);
}

public sealed class CrucibleRequestClient
{
    /// <summary>Asks the authority. This process is the authority only when it is the server.</summary>
    public Task<OperationResult<TReply>> InvokeAsync<TRequest, TReply>(string operationId, TRequest request, CancellationToken cancellationToken)
    {
        var session = Plugin.Session;
        var failure = !Plugin.IsReady ? (OperationState.Unavailable, "CrucibleNotReady")
            : !session.AuthorityReady ? (OperationState.Unavailable, "NoSession")
            : !session.IsAuthority ? (OperationState.Unreachable, "AuthorityUnreachable") : default;
        return Router.Enqueue<TRequest, TReply>(Plugin.Services.Operations.Handlers, operationId, Guid.NewGuid().ToString("N"),
            request, cancellationToken, failure.Item2 == null ? null : failure, true);
    }
}

public sealed class CruciblePeerCommandClient
{
    /// <summary>Sends to one peer; only this process (the local ZDOMan session id) can be reached.</summary>
    public Task<OperationResult<TReply>> SendAsync<TRequest, TReply>(string peerId, string commandId, string requestId,
        TRequest request, CancellationToken cancellationToken)
    {
        var failure = !Plugin.IsReady ? (OperationState.Unavailable, "CrucibleNotReady")
            : !SessionReader.IsLocalPeer(peerId) ? (OperationState.Unreachable, "PeerUnreachable") : default;
        return Router.Enqueue<TRequest, TReply>(Plugin.Services.PeerCommands.Handlers, commandId,
            string.IsNullOrEmpty(requestId) ? Guid.NewGuid().ToString("N") : requestId, request, cancellationToken,
            failure.Item2 == null ? null : failure, false);
    }
}

internal static class Router
{
    internal abstract class Handler { }

    private sealed class Handler<TRequest, TReply> : Handler
    {
        internal IOperationCodec<TRequest, TReply> Codec;
        internal Func<RequestContext, TRequest, OperationExecution<TReply>> Run;
        internal Func<RequestIdentity, OperationExecution<TReply>> Recover;
    }

    private abstract class Call
    {
        /// <summary>Runs or polls the call once; true when it has settled.</summary>
        internal abstract bool Step();
        internal abstract void Abandon(string code);
    }

    private static readonly List<Call> calls = new();

    internal static IDisposable Add<TRequest, TReply>(Dictionary<string, Handler> handlers, ProductRegistration registration,
        OperationDescriptor descriptor, IOperationCodec<TRequest, TReply> codec,
        Func<RequestContext, TRequest, OperationExecution<TReply>> run, Func<RequestIdentity, OperationExecution<TReply>> recover)
    {
        if (registration == null || descriptor == null || codec == null || run == null) throw new ArgumentNullException(nameof(registration), "Registration, descriptor, codec and handler are required.");
        if (!registration.IsActive) throw new InvalidOperationException("Product " + registration.Metadata.Id + " is not active.");
        if (handlers.ContainsKey(descriptor.Id)) throw new InvalidOperationException(descriptor.Id + " already has a handler.");
        var handler = new Handler<TRequest, TReply> { Codec = codec, Run = run, Recover = recover };
        handlers.Add(descriptor.Id, handler);
        return registration.Own(new Lease(() =>
        {
            if (handlers.TryGetValue(descriptor.Id, out var current) && current == handler) handlers.Remove(descriptor.Id);
        }));
    }

    internal static Task<OperationResult<TReply>> Enqueue<TRequest, TReply>(Dictionary<string, Handler> handlers, string id,
        string requestId, TRequest request, CancellationToken token, (OperationState, string)? failure, bool authority)
    {
        var source = new TaskCompletionSource<OperationResult<TReply>>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (token.IsCancellationRequested) source.SetCanceled(token);
        else if (failure is { } refused) source.SetResult(new OperationResult<TReply>(refused.Item1, default, null, refused.Item2));
        else
        {
            if (token.CanBeCanceled) token.Register(() => source.TrySetCanceled(token));
            calls.Add(new Call<TRequest, TReply>(handlers, id, requestId, request, source, authority));
        }
        return source.Task;
    }

    /// <summary>Starts queued calls (also those queued while pumping) and polls pending ones once.</summary>
    internal static void Pump()
    {
        for (var index = 0; index < calls.Count; index++)
        {
            if (!calls[index].Step()) continue;
            calls.RemoveAt(index);
            index--;
        }
    }

    internal static void Shutdown()
    {
        var open = calls.ToArray();
        calls.Clear();
        foreach (var call in open) call.Abandon("CrucibleStopped");
    }

    private sealed class Call<TRequest, TReply> : Call
    {
        private readonly Dictionary<string, Handler> handlers;
        private readonly string id, requestId;
        private readonly TRequest request;
        private readonly TaskCompletionSource<OperationResult<TReply>> source;
        private readonly bool authority;
        private Handler<TRequest, TReply> handler;
        private RequestContext context;
        private Func<OperationExecution<TReply>> poll;

        internal Call(Dictionary<string, Handler> handlers, string id, string requestId, TRequest request,
            TaskCompletionSource<OperationResult<TReply>> source, bool authority)
        {
            this.handlers = handlers; this.id = id; this.requestId = requestId; this.request = request; this.source = source; this.authority = authority;
        }

        internal override bool Step()
        {
            if (poll == null)
            {
                if (source.Task.IsCompleted) return true;
                if (id == null || !handlers.TryGetValue(id, out var found)) return Finish(OperationState.Unavailable, "NoHandler");
                if (found is not Handler<TRequest, TReply> typed) return Finish(OperationState.Faulted, "ContractMismatch");
                handler = typed;
                var session = Plugin.Session;
                var identity = new RequestIdentity(SessionReader.LocalPeer.ToString(CultureInfo.InvariantCulture), requestId);
                var actor = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID().ToString(CultureInfo.InvariantCulture) : "";
                context = authority ? new AuthorityContext(identity, actor, session) : new PeerCommandContext(identity, actor, session);
                return Settle(() => typed.Run(context, typed.Codec.DecodeRequest(typed.Codec.EncodeRequest(request))));
            }
            // A handler withdrawn while its work is pending answers through its recovery, if any.
            if (!handlers.TryGetValue(id, out var current) || current != handler)
                return handler.Recover != null ? Settle(() => handler.Recover(context.Identity)) : Finish(OperationState.Unavailable, "HandlerWithdrawn");
            return Settle(poll);
        }

        private bool Settle(Func<OperationExecution<TReply>> step)
        {
            OperationExecution<TReply> execution;
            try { execution = step(); }
            catch (Exception error)
            {
                Plugin.Log?.LogWarning(id + " failed: " + error.Message);
                return Finish(context.DecisionMade ? OperationState.RecoveryRequired : OperationState.Faulted, error.GetType().Name);
            }
            if (execution == null) return Finish(OperationState.Faulted, "NoExecution");
            if (execution.Poll != null) { poll = execution.Poll; return false; }
            if (execution.State != OperationState.Success) return Finish(execution.State, execution.Code);
            TReply reply;
            try { reply = handler.Codec.DecodeReply(handler.Codec.EncodeReply(execution.Reply)); }
            catch (Exception error) { return Finish(OperationState.Faulted, "Codec: " + error.Message); }
            source.TrySetResult(new OperationResult<TReply>(OperationState.Success, reply, context.Identity, ""));
            return true;
        }

        private bool Finish(OperationState state, string code)
        {
            source.TrySetResult(new OperationResult<TReply>(state, default, context?.Identity, code));
            return true;
        }

        internal override void Abandon(string code) => Finish(OperationState.Unavailable, code);
    }
}

/*
 * Tracks one primary remote-support session through request, consent, approval and shutdown, plus
 * up to seven secondary seats (joins) attached to it once it is active. A request sets `pending`
 * and opens a consent window. `Decide` records the choice, and `OnApproved` makes the session
 * active and creates the cancellation sources that tool access depends on. `Expire`,
 * `RevokeAutomaticConsent` and `Stop` take that state apart again. All state is guarded by `gate`,
 * and most events are raised after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TelteLin.WindowsSupport {
public sealed class SessionController {
    internal static readonly TimeSpan MaxSessionDuration = TimeSpan.FromMinutes(30);
    internal static readonly TimeSpan MaxPortalAuthorization = TimeSpan.FromHours(24);
    /// <summary>
    /// Extra slack allowed above the limit on a requested expiry; `OnRequest` still clamps
    /// `sessionExpiry` to the limit itself.
    /// </summary>
    internal static readonly TimeSpan ClockTolerance = TimeSpan.FromSeconds(30);
    /// <summary>
    /// State for one secondary seat: `deadline` closes its consent window, and `expiry` bounds the
    /// seat once `joined` is set, never beyond the capture's `sessionExpiry`.
    /// </summary>
    private sealed class Join {
        public SessionRequest request; public DateTimeOffset deadline, expiry;
        public Consent? choice; public bool automatic, joined;
    }
    private readonly object gate = new object();
    private readonly string product;
    private readonly Func<DateTimeOffset> clock;
    private readonly Func<bool> autoAccept;
    private readonly Dictionary<string, Join> joins = new Dictionary<string, Join>();
    /// <summary>
    /// Non-null from an accepted `OnRequest` until a Decline or `Stop`; `lease` is non-null for
    /// exactly that span, so active code can read `lease.Token`.
    /// </summary>
    private SessionRequest pending;
    private DateTimeOffset deadline;
    private Consent? choice;
    /// <summary>
    /// `automatic` is true only when `autoAccept` exists and returned true, so later `autoAccept()`
    /// calls guarded by it never see null; a later false answer withdraws the session.
    /// </summary>
    private bool active, automatic;
    private bool inputAllowed;
    private CancellationTokenSource lease;
    private DateTimeOffset sessionExpiry;
    /// <summary>
    /// Linked to `lease`, so cancelling the lease also cancels it; `ResetControl` replaces it,
    /// which cancels only the tool tokens handed out before the reset.
    /// </summary>
    private CancellationTokenSource tools;
    /// <summary>
    /// Last accepted reset number, zeroed on approval; file sessions that carry a `captureId` must
    /// quote this value.
    /// </summary>
    private long revision;
    public event Action<string, string, bool, bool> JoinDecision;
    public event Action<string, string> JoinStopped;
    public event Action ToolsReset;
    public event Action<SessionRequest> Requested;
    public event Action<string, bool, bool> Decision;
    public event Action<ApprovedSession> Approved;
    public event Action<string> Stopped;
    public event Action<string, string> Ended;
    public SessionController(string product, Func<DateTimeOffset> clock = null,
                             Func<bool> autoAccept = null) {
        this.product = product;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        this.autoAccept = autoAccept;
    }
    /// <summary>
    /// A join id is looked up first; otherwise the primary counts as pending only while it is not
    /// active, undecided and inside its consent window.
    /// </summary>
    public bool IsPending(string id) {
        lock (gate) {
            Join join;
            if (joins.TryGetValue(id, out join))
                return !join.choice.HasValue && clock() < join.deadline;
            return pending != null && pending.sessionId == id && !active &&
                !choice.HasValue && clock() < deadline;
        }
    }
    public bool OnJoinRequest(SessionRequest request) {
        bool approved; SessionRequest copy;
        lock (gate) {
            var now = clock();
            DateTimeOffset exp, sessionMax;
            // A join must reference the active capture, use a new id, match its product and
            // counter, fit under the seven-seat cap, and expire after now and no later than the
            // capture's own expiresAt.
            if (request == null || pending == null || !active ||
                    request.captureId != pending.sessionId ||
                    request.sessionId == pending.sessionId ||
                    !Enrollment.Token(request.sessionId) ||
                    request.productId != product ||
                    request.counterId != pending.counterId ||
                    joins.Count >= 7 ||
                    joins.ContainsKey(request.sessionId) ||
                    !DateTimeOffset.TryParse(request.expiresAt, out exp) ||
                    !DateTimeOffset.TryParse(pending.expiresAt, out sessionMax) ||
                    exp <= now || exp > sessionMax || sessionExpiry <= now) return false;
            // A second seat can never remain after the original capture ends.
            if (exp > sessionExpiry) exp = sessionExpiry;
            // A seat may only get control if the requester asked for it and the primary was
            // approved with input allowed.
            copy = new SessionRequest {
                sessionId = request.sessionId,
                captureId = request.captureId,
                productId = request.productId,
                counterId = request.counterId,
                expiresAt = request.expiresAt, operatorLabel = request.operatorLabel,
                controlAllowed = request.controlAllowed && inputAllowed };
            approved = autoAccept != null && autoAccept();
            joins.Add(copy.sessionId, new Join {
                request = copy, expiry = exp,
                deadline = exp < now.AddMinutes(2) ? exp : now.AddMinutes(2),
                automatic = approved });
            request = copy;
        }
        // Auto-approval goes through `Decide` after the lock is released, so the consent window
        // and `autoAccept` are checked again there.
        if (approved) Decide(request.sessionId, Consent.AllowControl);
        else {
            var requested = Requested;
            if (requested != null) requested(request);
        }
        return true;
    }
    public bool OnJoined(string id, string captureId) {
        lock (gate) {
            Join join;
            if (!joins.TryGetValue(id, out join) || join.request.captureId != captureId ||
                    !join.choice.HasValue || join.choice == Consent.Decline ||
                    clock() >= join.deadline || (join.automatic && !autoAccept())) return false;
            join.joined = true;
            return true;
        }
    }
    public void StopJoin(string id, string captureId, bool notify = false) {
        lock (gate) {
            Join join;
            if (!joins.TryGetValue(id, out join) || join.request.captureId != captureId)
                return;
            // Removal is silent unless `notify` is set; a mismatched `captureId` leaves the seat
            // untouched.
            joins.Remove(id);
        }
        if (notify) {
            var stop = JoinStopped;
            if (stop != null) stop(id, captureId);
        }
    }
    public void ResetControl(string captureId, long nextRevision) {
        Action reset;
        lock (gate) {
            if (pending == null || !active || pending.sessionId != captureId ||
                    nextRevision <= revision) throw new InvalidOperationException("Stale reset");
            revision = nextRevision;
            if (tools != null) { tools.Cancel(); tools.Dispose(); }
            tools = CancellationTokenSource.CreateLinkedTokenSource(lease.Token);
            reset = ToolsReset;
            // `ToolsReset` handlers run while `gate` is held.
            if (reset != null) reset();
        }
    }
    public bool OnRequest(SessionRequest request) {
        string ignored;
        return OnRequest(request, out ignored);
    }
    public bool OnRequest(SessionRequest request, out string rejection) {
        bool approved;
        rejection = null;
        lock (gate) {
            var now = clock();
            DateTimeOffset exp;
            if (request == null || !Enrollment.Token(request.sessionId) ||
                    request.productId != product || request.counterId <= 0 ||
                    !DateTimeOffset.TryParse(request.expiresAt, out exp)) {
                rejection = "request_invalid";
                return false;
            }
            // `idleTimeoutVersion` 1 allows up to 24 hours; any other value allows 30 minutes.
            var limit = now + (request.idleTimeoutVersion == 1
                ? MaxPortalAuthorization : MaxSessionDuration);
            if (exp <= now || exp > limit + ClockTolerance) {
                rejection = "request_time_invalid";
                return false;
            }
            // The busy check comes after validation, so malformed requests report their own error
            // even while a session exists.
            if (pending != null) {
                rejection = "request_busy";
                return false;
            }
            // Example: now 12:00 with a 30-minute limit and exp 12:30:20 passes the tolerance
            // check, but the session still ends at 12:30:00.
            sessionExpiry = exp < limit ? exp : limit;
            // Only identity, product, counter and expiry are kept from the request.
            pending = new SessionRequest { sessionId = request.sessionId,
                productId = request.productId, counterId = request.counterId,
                expiresAt = request.expiresAt };
            deadline = exp < now.AddSeconds(120) ? exp : now.AddSeconds(120);
            choice = null; active = false;
            lease = new CancellationTokenSource();
            // An auto-accepted request is decided as AllowControl at once and skips the
            // `Requested` event.
            approved = automatic = autoAccept != null && autoAccept();
            if (automatic) choice = Consent.AllowControl;
        }
        if (approved) {
            var decision = Decision;
            if (decision != null) decision(request.sessionId, true, true);
            return true;
        }
        var requested = Requested;
        // Handlers receive the caller's request object, not the stored copy.
        if (requested != null) requested(request);
        return true;
    }
    public bool Decide(string id, Consent consent) {
        lock (gate) {
            Join join;
            // Join ids are handled entirely under the lock, and `JoinDecision` is raised there; a
            // declined seat is removed at once.
            if (joins.TryGetValue(id, out join)) {
                if (join.choice.HasValue || clock() >= join.deadline ||
                        (join.automatic && !autoAccept())) return false;
                join.choice = consent;
                if (consent == Consent.Decline) joins.Remove(id);
                var joinDecision = JoinDecision;
                if (joinDecision != null) joinDecision(id, join.request.captureId,
                    consent != Consent.Decline,
                    consent == Consent.AllowControl && join.request.controlAllowed);
                return true;
            }
        }
        // The primary can be decided only once, before approval and before its deadline.
        lock (gate) {
            if (pending == null || pending.sessionId != id || active ||
                    choice.HasValue || clock() >= deadline) return false;
            choice = consent;
            if (consent == Consent.Decline) {
                pending = null; choice = null;
                // Declining frees the slot for a new request and cancels any token taken from
                // `lease`.
                lease.Cancel(); lease.Dispose(); lease = null;
            }
        }
        var decision = Decision;
        if (decision != null) decision(id, consent != Consent.Decline, consent == Consent.AllowControl);
        return true;
    }
    public bool OnApproved(string id, string dataToken, bool controlAllowed) {
        CancellationToken token; int counter;
        lock (gate) {
            // Control can be granted only when consent was AllowControl, and only within the same
            // consent window that `Decide` used.
            if (pending == null || pending.sessionId != id || active ||
                    !choice.HasValue || choice == Consent.Decline ||
                    clock() >= deadline ||
                    !Enrollment.Token(dataToken) ||
                    (controlAllowed && choice != Consent.AllowControl) ||
                    (automatic && !autoAccept())) return false;
            // `inputAllowed` is fixed here and limits join control and the file and clipboard
            // tools.
            active = true; inputAllowed = controlAllowed;
            token = lease.Token; counter = pending.counterId;
            tools = CancellationTokenSource.CreateLinkedTokenSource(token);
            revision = 0;
        }
        var approved = Approved;
        // The `Approved` handler gets the `lease` token, which a `ResetControl` does not cancel.
        if (approved != null) approved(new ApprovedSession { sessionId = id, dataToken = dataToken,
            counterId = counter,
            controlAllowed = controlAllowed, cancellation = token });
        return true;
    }
    public void Expire() {
        string captureId; var expired = new List<Join>();
        lock (gate) {
            // The primary ends when its consent window lapses before approval, when
            // `sessionExpiry` passes at any stage, or when automatic consent is withdrawn.
            captureId = pending != null && ((!active && clock() >= deadline) ||
                clock() >= sessionExpiry ||
                (automatic && !autoAccept())) ? pending.sessionId : null;
            foreach (var join in joins.Values)
                if (clock() >= (join.joined ? join.expiry : join.deadline) ||
                        (join.automatic && !autoAccept())) expired.Add(join);
        }
        // `Stop` clears every join, so seats are not stopped one by one in that case.
        if (captureId != null) { Stop(captureId); return; }
        // Each expired seat is removed with `notify` set, so `JoinStopped` fires for it.
        foreach (var join in expired) StopJoin(join.request.sessionId,
            join.request.captureId, true);
    }

    public void RevokeAutomaticConsent() {
        string captureId; var automaticJoins = new List<Join>();
        lock (gate) {
            // Withdraws everything granted by auto-acceptance: the whole primary if it was
            // automatic, otherwise only the automatic seats.
            captureId = pending != null && automatic ? pending.sessionId : null;
            foreach (var join in joins.Values)
                if (join.automatic) automaticJoins.Add(join);
        }
        if (captureId != null) { Stop(captureId); return; }
        foreach (var join in automaticJoins) StopJoin(join.request.sessionId,
            join.request.captureId, true);
    }
    public bool IsCurrent(string id) { lock (gate) return pending != null && pending.sessionId == id; }
    public void UseFileSession(FileSession files, Action<FileSession, CancellationToken> use) {
        CancellationToken token;
        // The callback runs while `gate` is held; the nested lock in `TryFileSession` re-enters on
        // the same thread.
        lock (gate) if (use != null && TryFileSession(files, out token)) use(files, token);
    }

    public bool TryFileSession(FileSession files, out CancellationToken token) {
        lock (gate) {
            token = CancellationToken.None;
            var now = clock();
            DateTimeOffset remoteExpiry, sessionMax;
            // With a `captureId` the request must quote the current reset revision; without one,
            // `sessionId` must name the capture itself and the revision is not checked.
            if (files == null || pending == null || !active || now >= sessionExpiry ||
                (files.captureId ?? files.sessionId) != pending.sessionId ||
                (files.captureId != null && files.resetRevision != revision) ||
                !inputAllowed || !Enrollment.Token(files.sessionId) ||
                (automatic && !autoAccept()) ||
                !Enrollment.Token(files.token) ||
                !DateTimeOffset.TryParse(files.expiresAt, out remoteExpiry) ||
                !DateTimeOffset.TryParse(pending.expiresAt, out sessionMax) ||
                remoteExpiry > sessionMax ||
                remoteExpiry <= now ||
                string.IsNullOrWhiteSpace(files.companyName) ||
                files.companyName.Length > 512 ||
                string.IsNullOrWhiteSpace(files.counterName) ||
                files.counterName.Length > 80) return false;
            token = tools.Token; return true;
        }
    }

    public bool TryClipboardSession(string id, out CancellationToken token,
                                    long? expectedRevision = null) {
        lock (gate) {
            token = CancellationToken.None;
            // Clipboard access also requires AllowControl consent; `expectedRevision`, when given,
            // must match the latest reset.
            if (expectedRevision.HasValue && expectedRevision.Value != revision ||
                    pending == null || pending.sessionId != id || !active ||
                    !inputAllowed ||
                    choice != Consent.AllowControl || clock() >= sessionExpiry ||
                    (automatic && !autoAccept())) return false;
            token = tools.Token;
            // A token already cancelled by a reset or stop yields false.
            return !token.IsCancellationRequested;
        }
    }
    public bool HasSession {
        get { lock (gate) return pending != null; }
    }
    public void Stop(string expectedId = null, string reason = "customer_stopped") {
        string stopped;
        lock (gate) {
            // A null `expectedId` stops whatever is current; a mismatched id leaves everything
            // unchanged and raises nothing.
            if (expectedId != null && (pending == null || pending.sessionId != expectedId))
                return;
            stopped = pending == null ? null : pending.sessionId;
            pending = null; choice = null; active = false; automatic = false;
            joins.Clear();
            // `tools` is cancelled before `lease`, and both are released so that a later request
            // starts fresh.
            if (tools != null) { tools.Cancel(); tools.Dispose(); tools = null; }
            if (lease != null) { lease.Cancel(); lease.Dispose(); lease = null; }
        }
        var ended = Ended;
        // `Ended` is raised before `Stopped`, and neither is raised when no session existed.
        if (stopped != null && ended != null) ended(stopped, reason);
        var stop = Stopped;
        if (stopped != null && stop != null) stop(stopped);
    }
}
}

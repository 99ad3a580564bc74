/*
 * Checks SessionController's consent flow on a controllable clock. A capture request is validated,
 * decided by the user or an auto-accept callback, and approved by the server. The approval then
 * gates clipboard and file sessions, joins, expiry and reset revisions. Every raised event is
 * written to events as a short string, so tests can assert both order and arguments; Active builds
 * the shared starting point of an approved capture with control.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TelteLin.WindowsSupport;
using Xunit;

namespace TelteLin.Tests
{
    public class SessionControllerTests
    {
        const string Product = "PRODUCT-1";
        static readonly string Capture = new string('a', 64);
        static readonly string Data = new string('d', 64);
        /// <summary>
        /// A mutable field read by the controller through its clock delegate, so tests move time by
        /// assigning it.
        /// </summary>
        DateTimeOffset now = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
        readonly List<string> events = new List<string>();

        SessionController Controller(Func<bool> autoAccept = null)
        {
            var controller = new SessionController(Product, () => now, autoAccept);
            // Only the first character of the session id is logged, which is enough to tell the
            // 'a', 'b', 'c' and 'e' ids apart.
            controller.Requested += request => events.Add("requested " + request.sessionId.Substring(0, 1));
            controller.Decision += (id, allowed, control) => events.Add("decision " + allowed + " " + control);
            controller.Approved += permission => events.Add("approved " + permission.counterId + " " + permission.controlAllowed);
            controller.Stopped += id => events.Add("stopped");
            controller.JoinDecision += (id, capture, allowed, control) => events.Add("join " + allowed + " " + control);
            return controller;
        }

        /// <summary>
        /// Defaults are the capture id, an expiry 20 minutes ahead, counter 3 and control allowed.
        /// A capture id is passed only for the join requests below.
        /// </summary>
        SessionRequest Request(string id = null, double minutes = 20, string capture = null)
        {
            return new SessionRequest
            {
                sessionId = id ?? Capture,
                captureId = capture,
                productId = Product,
                counterId = 3,
                expiresAt = now.AddMinutes(minutes).ToString("o"),
                controlAllowed = true
            };
        }

        SessionController Active(Consent consent = Consent.AllowControl, bool control = true)
        {
            var controller = Controller();
            Assert.True(controller.OnRequest(Request()));
            // OnRequest, Decide and OnApproved are called in this order; the control flag given to
            // OnApproved is what the approved event reports.
            Assert.True(controller.Decide(Capture, consent));
            Assert.True(controller.OnApproved(Capture, Data, control));
            return controller;
        }

        [Fact]
        public void RequestApprovalAndApprovedStartACapture()
        {
            var controller = Active();
            Assert.Equal(new[] { "requested a", "decision True True", "approved 3 True" }, events);
            CancellationToken token;
            // A clipboard session is granted for the active controlled capture, and Stop cancels
            // its token.
            Assert.True(controller.TryClipboardSession(Capture, out token));
            controller.Stop(Capture);
            Assert.Equal("stopped", events[events.Count - 1]);
            Assert.True(token.IsCancellationRequested);
            Assert.False(controller.HasSession);
        }

        [Fact]
        public void RequestsAreRefusedWithTheirReason()
        {
            var controller = Controller();
            string rejection;
            var wrongProduct = Request();
            wrongProduct.productId = "OTHER";
            Assert.False(controller.OnRequest(wrongProduct, out rejection));
            Assert.Equal("request_invalid", rejection);
            // Thirty minutes plus the thirty-second tolerance is the longest ordinary request.
            Assert.False(controller.OnRequest(Request(minutes: 31), out rejection));
            Assert.Equal("request_time_invalid", rejection);
            // 30.4 minutes lies within 30 minutes plus 30 seconds (30.5) and is accepted. That
            // pending request then makes the next one, with a new id, busy.
            Assert.True(controller.OnRequest(Request(minutes: 30.4), out rejection));
            Assert.False(controller.OnRequest(Request(new string('b', 64)), out rejection));
            Assert.Equal("request_busy", rejection);
        }

        [Fact]
        public void DeclineFreesTheControllerAndRefusesApproval()
        {
            var controller = Controller();
            Assert.True(controller.OnRequest(Request()));
            Assert.True(controller.Decide(Capture, Consent.Decline));
            // After Decline the approval is refused and the controller is free, so a request with
            // a new id is accepted.
            Assert.False(controller.OnApproved(Capture, Data, false));
            Assert.False(controller.HasSession);
            Assert.True(controller.OnRequest(Request(new string('b', 64))));
        }

        [Fact]
        public void ViewOnlyConsentRefusesControlAndTools()
        {
            var controller = Controller();
            Assert.True(controller.OnRequest(Request()));
            Assert.True(controller.Decide(Capture, Consent.ViewOnly));
            // An approval asking for control after view-only consent is refused. The view-only
            // approval succeeds but grants no clipboard or file session.
            Assert.False(controller.OnApproved(Capture, Data, true));
            Assert.True(controller.OnApproved(Capture, Data, false));
            CancellationToken token;
            Assert.False(controller.TryClipboardSession(Capture, out token));
            Assert.False(controller.TryFileSession(Files(), out token));
        }

        [Fact]
        public void UnansweredRequestExpiresAfterTwoMinutes()
        {
            var controller = Controller();
            Assert.True(controller.OnRequest(Request()));
            // 121 seconds is one past the two-minute limit, so the request is no longer pending
            // and a late decision fails.
            now = now.AddSeconds(121);
            Assert.False(controller.IsPending(Capture));
            Assert.False(controller.Decide(Capture, Consent.AllowControl));
            // Expire clears the expired request and raises Stopped.
            controller.Expire();
            Assert.Contains("stopped", events);
            Assert.False(controller.HasSession);
        }

        [Fact]
        public void AutomaticConsentApprovesWithoutAskingUntilRevoked()
        {
            var allowed = true;
            var controller = Controller(() => allowed);
            Assert.True(controller.OnRequest(Request()));
            // The decision event comes straight from the callback with no Requested event, because
            // the user is not asked.
            Assert.Equal(new[] { "decision True True" }, events);
            // Revoking automatic consent before approval makes OnApproved refuse.
            allowed = false;
            Assert.False(controller.OnApproved(Capture, Data, true));
        }

        [Fact]
        public void JoinNeedsTheActiveCaptureAndItsOwnConsent()
        {
            var controller = Controller();
            // A join with its own id and a 10-minute expiry that points at the capture; it is
            // refused while no capture is active.
            var join = Request(new string('c', 64), 10, Capture);
            Assert.False(controller.OnJoinRequest(join));
            Assert.True(controller.OnRequest(Request()));
            Assert.True(controller.Decide(Capture, Consent.AllowControl));
            Assert.True(controller.OnApproved(Capture, Data, false));
            Assert.True(controller.OnJoinRequest(join));
            // A join cannot complete before its own consent decision.
            Assert.False(controller.OnJoined(join.sessionId, Capture));
            Assert.True(controller.Decide(join.sessionId, Consent.AllowControl));
            // The capture was approved view-only, so a join can never gain control.
            Assert.Equal("join True False", events[events.Count - 1]);
            Assert.True(controller.OnJoined(join.sessionId, Capture));
            // A join expiring in 25 minutes, later than the capture's 20, is refused, whereas the
            // 10-minute one was accepted.
            var late = Request(new string('e', 64), 25, Capture);
            Assert.False(controller.OnJoinRequest(late));
        }

        /// <summary>
        /// A file session tied to the capture, expiring in 10 minutes and carrying the reset
        /// revision it was issued under.
        /// </summary>
        FileSession Files(long revision = 0)
        {
            return new FileSession
            {
                sessionId = new string('f', 64),
                captureId = Capture,
                token = new string('9', 64),
                companyName = "Shop",
                counterName = "Counter 1",
                expiresAt = now.AddMinutes(10).ToString("o"),
                resetRevision = revision
            };
        }

        [Fact]
        public void FileAndClipboardSessionsFollowTheResetRevision()
        {
            var controller = Active();
            CancellationToken files, clipboard;
            Assert.True(controller.TryFileSession(Files(), out files));
            Assert.True(controller.TryClipboardSession(Capture, out clipboard, 0));
            // Resetting to revision 1 cancels the open file session. From then on only sessions
            // carrying revision 1 are accepted.
            controller.ResetControl(Capture, 1);
            Assert.True(files.IsCancellationRequested);
            Assert.False(controller.TryFileSession(Files(), out files));
            Assert.True(controller.TryFileSession(Files(1), out files));
            // The clipboard session that still asks for revision 0 is refused.
            Assert.False(controller.TryClipboardSession(Capture, out clipboard, 0));
            // Repeating revision 1 throws.
            Assert.Throws<InvalidOperationException>(() => controller.ResetControl(Capture, 1));
            var foreign = Files(1);
            foreign.expiresAt = now.AddMinutes(25).ToString("o");
            // A file session expiring after 25 minutes, past the capture's 20, is refused even
            // with the current revision.
            Assert.False(controller.TryFileSession(foreign, out files));
        }
    }
}

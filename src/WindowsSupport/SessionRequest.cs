/*
 * Declares two field-only data classes with no behavior. SessionRequest holds session, capture,
 * product, expiry and operator fields, and ApprovedSession pairs a session id and data token with
 * a cancellation token.
 */
using System; using System.Collections.Generic; using System.IO; using System.Net; using System.Net.Sockets; using System.Security.Cryptography; using System.Text; using System.Threading;
namespace TelteLin.WindowsSupport {
public sealed class SessionRequest { public string sessionId;public string captureId;public string productId;public string expiresAt;public int idleTimeoutVersion;public int counterId;public string operatorLabel;public bool controlAllowed; }
public sealed class ApprovedSession { public string sessionId,dataToken;public int counterId;public bool controlAllowed;public CancellationToken cancellation; }
}

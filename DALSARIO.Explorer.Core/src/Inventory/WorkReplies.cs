using System.Net;

namespace DALSARIO.Explorer.Core.Inventory;

/// <summary>One WorkOrder found from a global WoCode/QR lookup.</summary>
public sealed record WorkTarget(
    string Kind, Guid Id, string Title, string Detail, string Match, bool CanAttach);

/// <summary>Every place where one WorkOrder number appears in WORK.</summary>
public sealed record WorkLookup(
    string Number, IReadOnlyList<WorkTarget> Targets);

/// <summary>The targets that were attached and the problems that occurred.</summary>
public sealed record WorkAttachResult(
    IReadOnlyList<WorkTarget> Attached, IReadOnlyList<string> Problems);

/// <summary>The active WORK session.</summary>
public sealed record WorkLogin(
    string AccessToken, DateTime? ExpiresAt, string User, string Mandant);

/// <summary>A readable WORK failure.</summary>
public sealed class WorkException(
    string code, string message, HttpStatusCode? status = null)
    : Exception(message)
{
    public string Code { get; } = code;
    /// <summary>
    /// This is null when the failure has no HTTP status.
    /// </summary>
    public HttpStatusCode? Status { get; } = status;
    /// <summary>
    /// Only HTTP 401 asks for a new login. A 403, or a failure with no status, does not.
    /// </summary>
    public bool LoginRequired => Status == HttpStatusCode.Unauthorized;
}

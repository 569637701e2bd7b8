/*
 * Carries a readable panel error message, together with an optional flag for a required second
 * factor and an optional HTTP status, both fixed at construction.
 */
using System.Net;

namespace TvBroadcaster.Core.Panel;

/// <summary>Error from the panel API (wrong code, expired token, 429, etc.) with a human message.</summary>
public sealed class PanelException : Exception
{
    public bool TwoFactorRequired { get; }
    public HttpStatusCode? Status { get; }

    public PanelException(string message, bool twoFactorRequired = false, HttpStatusCode? status = null)
        : base(message)
    {
        TwoFactorRequired = twoFactorRequired;
        Status = status;
    }
}

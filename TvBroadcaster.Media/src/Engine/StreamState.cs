/*
 * Enumerations for the connection phase of the outgoing stream and of each multistream target.
 */
namespace TvBroadcaster.Media.Engine;

public enum StreamState { Off, Connecting, Live, Reconnecting, Failed }

/// <summary>Per-target connection phase (multistream).</summary>
public enum TargetState { Connecting, Live, Retrying, Failed }

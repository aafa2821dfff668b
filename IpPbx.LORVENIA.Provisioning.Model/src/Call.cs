/*
 * Defines the call journal record and its enums; the record itself has no logic. Duration and
 * ViewedAt are nullable, while StartTime is always present.
 */
using System;

namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// A call journal entry as the plug-ins format it for a device.
/// </summary>
public class Call
{
    public int CallId { get; set; }
    public int UserId { get; set; }
    public string CalledName { get; set; }
    public string CalledNumber { get; set; }
    public string CallingName { get; set; }
    public string CallingNumber { get; set; }
    public string ConnectedName { get; set; }
    public string ConnectedNumber { get; set; }
    public DateTime StartTime { get; set; }
    /// <summary>
    /// Being nullable, Duration can be absent entirely, which differs from a zero TimeSpan.
    /// </summary>
    public TimeSpan? Duration { get; set; }
    public CallType Type { get; set; }
    public CallDirection Direction { get; set; }
    public CallState State { get; set; }
    public string ViewedBy { get; set; }
    public DateTime? ViewedAt { get; set; }
}

public enum CallType
{
    Phone
}

public enum CallDirection
{
    Incoming,
    Outgoing
}

public enum CallState
{
    Missed,
    Aborted,
    Successful
}

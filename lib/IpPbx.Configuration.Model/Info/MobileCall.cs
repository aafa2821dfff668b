/*
 * Plain classes and enums that describe one call entry for clients. Unlike the login result
 * contracts, they carry no contract attributes, so their shape on the wire depends on whichever
 * serializer handles them.
 */
using System;

namespace IpPbx.Configuration.Model.Info
{
    // A call journal entry as the mobile and web clients receive it: journal and redial entries
    // in one shape.

    public enum CallType
    {
        Regular = 0,
        Incoming = 1,
    }

    public enum CallDirection
    {
        Incoming = 0,
        Received = 1,
        Transmitted = 2,
    }

    public enum CallState
    {
        /// <summary>
        /// Explicit numbers fix each state's integer, so new states can be added under unused
        /// numbers without shifting existing ones.
        /// </summary>
        Undefined = 0,
        Unknown = 1,
        Initiated = 2,
        Trying = 3,
        Dialed = 4,
        Connected = 5,
        Missed = 6,
        Rejected = 7,
        Failed = 8,
        Voicemailed = 9,
    }

    public class Call
    {
        public int CallId { get; set; }
        public int UserId { get; set; }
        public string CallingName { get; set; }
        public string CallingNumber { get; set; }
        public string CalledName { get; set; }
        public string CalledNumber { get; set; }
        public string ConnectedName { get; set; }
        public string ConnectedNumber { get; set; }
        /// <summary>
        /// Plain DateTime values, whose Kind decides whether they read as local or UTC. ViewedAt is
        /// nullable, so an entry can exist without it.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public CallType Type { get; set; }
        public CallDirection Direction { get; set; }
        public CallState State { get; set; }
        public string ViewedBy { get; set; }
        public DateTime? ViewedAt { get; set; }
    }
}

/*
 * Carries three kinds of forwarding: default, on busy and on no answer. Each has an on/off flag
 * and a target number, and only no-answer has a timeout, which may be null.
 */
using System;

namespace IpPbx.Configuration.Model.Parameter
{
    public class ForwardingConfigParameters
    {
        public bool DefaultForwardingEnabled { get; set; }
        public string DefaultForwardingNumber { get; set; }
        public bool ForwardOnBusyEnabled { get; set; }
        public string ForwardOnBusyNumber { get; set; }
        public bool ForwardOnNoAnswerEnabled { get; set; }
        public string ForwardOnNoAnswerNumber { get; set; }
        /// <summary>
        /// Null means no timeout was given, which is distinct from a timeout of zero.
        /// </summary>
        public int? ForwardOnNoAnswerTimeout { get; set; }
    }
}

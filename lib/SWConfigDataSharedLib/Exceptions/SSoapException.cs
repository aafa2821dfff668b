/*
 * Converts any server exception into the TException fault detail clients receive. An existing
 * fault detail passes through unchanged. Otherwise the detail gets the type name, the message and
 * the inner message, plus the message id, the argument strings and, for the two subtypes checked,
 * an error code and user id when the exception is an SBaseException. getException traces the
 * exception first and then wraps this detail in a FaultException whose reason is the message.
 */
using System;
using System.ServiceModel;
using SWConfigDataSharedLib.Tracing;

namespace SWConfigDataSharedLib.Exceptions
{
    /// <summary>Turns server exceptions into the fault detail the clients receive.</summary>
    public static class SSoapException
    {
        public static TException CreateTException(Exception ex)
        {
            // Only an aggregate of exactly one exception is unwrapped; with several, the
            // aggregate's own type name and message are sent.
            if (ex is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
                ex = aggregate.InnerExceptions[0];
            if (ex is FaultException<TException> fault && fault.Detail != null)
                return fault.Detail;
            // A null ex gives type "Exception", an empty message and a null inner message;
            // Parameters is an empty array rather than null.
            var result = new TException
            {
                ExceptionType = ex == null ? "Exception" : ex.GetType().Name,
                Message = ex == null ? string.Empty : ex.Message,
                MessageID = string.Empty,
                Parameters = new string[0],
                InnerMessage = ex?.InnerException?.Message,
            };
            if (ex is SBaseException sbase)
            {
                if (sbase.HasMessageID)
                    result.MessageID = sbase.MessageID.ToString();
                // Null arguments stay null entries, so Parameters always has as many entries as
                // Arguments.
                result.Parameters = Array.ConvertAll(sbase.Arguments, a => a == null ? null : a.ToString());
                if (sbase is SSecurityAccessException access)
                {
                    result.ErrorCode = (int)access.ErrorCode;
                    result.UserID = access.UserID;
                }
                else if (sbase is UserDbException userDb)
                {
                    result.ErrorCode = (int)userDb.ErrorCode;
                }
            }
            return result;
        }

        /// <summary>Traces the exception and returns the fault to throw to the client.</summary>
        public static FaultException<TException> getException(Exception ex, STraceInfo trace)
        {
            trace?.TraceException(ex);
            return new FaultException<TException>(CreateTException(ex), ex?.Message ?? string.Empty);
        }
    }
}

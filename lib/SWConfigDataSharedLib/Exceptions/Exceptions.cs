/*
 * Exception types of the product, all built on SBaseException, which holds either plain text or a
 * message key with its arguments. The key constructor turns key and arguments into
 * Exception.Message through SResourceManager.Localize and sets HasMessageID, so MessageResource
 * later gives the key name; plain-text constructors leave the key unset. Subclasses add what
 * callers branch on: an AccessErr or Err code, a retry flag, a deleted-row flag, the user and
 * password policy of a refused login, or an HRESULT.
 */
using System;

namespace SWConfigDataSharedLib.Exceptions
{
    /// <summary>
    /// Base of the product's exceptions: a message, or a message key (<see cref="SMessageResources"/>)
    /// with its arguments, which <see cref="SSoapException.CreateTException"/> hands on to the client.
    /// </summary>
    [Serializable]
    public class SBaseException : Exception
    {
        /// <summary>
        /// Plain text: HasMessageID stays false, MessageID keeps its default and Arguments stays
        /// empty.
        /// </summary>
        public SBaseException(string message) : base(message) { }

        public SBaseException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// A key named K with arguments 3 and "x" gives the message "K: 3, x", and with no
        /// arguments just "K". A null args array is stored as an empty one, so Arguments is never
        /// null.
        /// </summary>
        public SBaseException(SMessageResources messageId, params object[] args)
            : base(Globalization.SResourceManager.Localize(messageId, args))
        {
            MessageID = messageId;
            HasMessageID = true;
            Arguments = args ?? new object[0];
        }

        /// <summary>Key of the message; valid where <see cref="HasMessageID"/>.</summary>
        public SMessageResources MessageID { get; }

        public bool HasMessageID { get; }

        /// <summary>
        /// Starts empty, so plain-text exceptions also give a non-null array.
        /// </summary>
        public object[] Arguments { get; } = new object[0];

        /// <summary>Name of the message key, empty where the exception carries plain text.</summary>
        public string MessageResource => HasMessageID ? MessageID.ToString() : string.Empty;
    }

    [Serializable]
    public class SArgumentException : SBaseException
    {
        public SArgumentException(string message) : base(message) { }
        public SArgumentException(string message, Exception innerException) : base(message, innerException) { }
        public SArgumentException(SMessageResources messageId, params object[] args) : base(messageId, args) { }
    }

    [Serializable]
    public class SSystemException : SBaseException
    {
        public SSystemException(string message) : base(message) { }
        public SSystemException(string message, Exception innerException) : base(message, innerException) { }
        public SSystemException(SMessageResources messageId, params object[] args) : base(messageId, args) { }
    }

    [Serializable]
    public class SSystemCodeException : SBaseException
    {
        public SSystemCodeException(string message) : base(message) { }
    }

    [Serializable]
    public class SConfigDataException : SBaseException
    {
        public SConfigDataException(string message) : base(message) { }
        public SConfigDataException(SMessageResources messageId, params object[] args) : base(messageId, args) { }
    }

    [Serializable]
    public class SSecurityException : SBaseException
    {
        public SSecurityException(string message) : base(message) { }
        public SSecurityException(SMessageResources messageId, params object[] args) : base(messageId, args) { }
    }

    /// <summary>A write that lost against a concurrent change of the same data.</summary>
    [Serializable]
    public class SDBConcurrencyException : SBaseException
    {
        /// <summary>
        /// The message is plain text and carries no key.
        /// </summary>
        public SDBConcurrencyException(string message, bool isDeleted) : base(message)
        {
            IsDeleted = isDeleted;
        }

        /// <summary>The row was deleted meanwhile (rather than changed).</summary>
        public bool IsDeleted { get; }
    }

    [Serializable]
    public class STimeoutException : SBaseException
    {
        /// <summary>
        /// CanRetry keeps the flag as given, while the message is built from the key as in
        /// SBaseException.
        /// </summary>
        public STimeoutException(bool canRetry, SMessageResources messageId, params object[] args) : base(messageId, args)
        {
            CanRetry = canRetry;
        }

        public bool CanRetry { get; }
    }

    /// <summary>Access refused: a reason (<see cref="AccessErr"/>) and, for password errors, the user and its policy.
    /// A security exception: the authentication managers catch SSecurityException around logins that throw it.</summary>
    [Serializable]
    public class SSecurityAccessException : SSecurityException
    {
        /// <summary>
        /// None (0) is only the default value, since each constructor below sets either the code it
        /// is given or AccessDenied.
        /// </summary>
        public enum AccessErr
        {
            None = 0,
            ACCESSMINLEVEL,
            AccessDenied,
            AuthenticationFailed,
            ErrNotAuthorized,
            ErrPasswordExpired,
            ErrTenantBlocked,
            ErrTenantNotAccessible,
            ErrTenantNotRestorable,
            InvalidCredentials,
            NOT_AUTHORIZED,
            NO_LOGIN_ACCESS,
            Not2FA,
            NotAllowed,
            NotAuthorized,
            ONCE_PASSWORD_EXPIRED,
            SecurityBad,
            SecurityNoAccess,
            SecurityTokenValidationFailed,
            UserLocked,
        }

        /// <summary>
        /// A plain-text refusal counts as AccessDenied, so ErrorCode is never None here.
        /// </summary>
        public SSecurityAccessException(string message) : base(message)
        {
            ErrorCode = AccessErr.AccessDenied;
        }

        /// <summary>
        /// UserID stays 0 and PasswordPolicyEnabled stays false; only the constructor below sets
        /// them.
        /// </summary>
        public SSecurityAccessException(AccessErr error, SMessageResources messageId, params object[] args) : base(messageId, args)
        {
            ErrorCode = error;
        }

        public SSecurityAccessException(int userID, bool passwordPolicyEnabled, AccessErr error, SMessageResources messageId, params object[] args)
            : base(messageId, args)
        {
            UserID = userID;
            PasswordPolicyEnabled = passwordPolicyEnabled;
            ErrorCode = error;
        }

        public AccessErr ErrorCode { get; }

        public int UserID { get; }

        public bool PasswordPolicyEnabled { get; }
    }

    /// <summary>A failed database operation on users and their entities.</summary>
    [Serializable]
    public class UserDbException : SBaseException
    {
        /// <summary>
        /// None (0) is the default value, and the wrapping constructor uses UNEXPECTED_ERROR for
        /// exceptions of other types.
        /// </summary>
        public enum Err
        {
            None = 0,
            DbNotResolved,
            DeviceByMacAddressInvalid,
            DuplicateEntry,
            EntryNotFound,
            FILE_NOT_FOUND,
            FK_VIOLATION_PPG_MODEL,
            INVALID_VALUE,
            MacAddressNotFound,
            NOT_FOUND,
            NotUnique,
            RecordNotFound,
            ResourceNotFound,
            UNEXPECTED_ERROR,
            UNKNOWN_GROUP,
            UserCredentialsNotAvailable,
            UserIdInvalid,
            UserNRFound,
            UserNotFound,
            eDbNoRecordFound,
        }

        public UserDbException(Err error, string message) : base(message)
        {
            ErrorCode = error;
        }

        /// <summary>
        /// Keeps the wrapped exception's message. A wrapped UserDbException passes its code on, so
        /// a NotUnique one stays NotUnique, while any other exception becomes UNEXPECTED_ERROR.
        /// innerException must not be null, because its Message is read before the body runs.
        /// </summary>
        public UserDbException(Exception innerException) : base(innerException.Message, innerException)
        {
            ErrorCode = innerException is UserDbException userDb ? userDb.ErrorCode : Err.UNEXPECTED_ERROR;
        }

        public Err ErrorCode { get; }
    }
}

namespace SWConfigDataSharedLib.Exceptions
{
    /// <summary>A failed call into a COM server of the PBX, with its HRESULT.</summary>
    [System.Serializable]
    public class SCOMException : SBaseException
    {
        /// <summary>
        /// The HRESULT goes into Exception.HResult, where it is read like that of any other
        /// exception.
        /// </summary>
        public SCOMException(string message, int hresult) : base(message)
        {
            HResult = hresult;
        }
    }
}

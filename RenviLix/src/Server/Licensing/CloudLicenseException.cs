/*
 * Exception for cloud license failures that carries an ErrCode, an invalid license signature or an
 * invalid or missing activation, beside its message.
 */
using System;

namespace RenviLix.Server.Licensing
{
  internal class CloudLicenseException : Exception
  {
    public ErrCode ErrorCode { get; private set; }

    internal enum ErrCode
    {
      InvalidLicenseSignature, InvalidOrMissingActivation
    }

    public CloudLicenseException(ErrCode errorCode, string message) : base(message)
    {
      ErrorCode = errorCode;
    }
  }
}

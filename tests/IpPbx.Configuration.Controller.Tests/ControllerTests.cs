/*
 * Pins how the controller base class turns exceptions into its own and how passwords are hashed.
 * Adapter only opens up the protected HandleException. Validation errors are thrown as
 * UserDbException, and an update error with a SqlException inside comes back as one. Any other
 * exception comes back as its innermost exception.
 */
using System;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Model;
using SWConfigDataSharedLib.Exceptions;
using Xunit;

namespace IpPbx.Configuration.Controller.Tests
{
    public class ControllerTests
    {
        private class Adapter : Common.Controller
        {
            /// <summary>
            /// The connection string is never used by these tests.
            /// </summary>
            public Adapter() : base("Server=unused") { }
            public Exception Handle(Exception e) => HandleException(e);
        }

        [Fact]
        public void ValidationErrorsAreThrownAsUnresolvedDbErrors()
        {
            // A validation error is thrown from HandleException instead of returned, with error
            // code DbNotResolved and the original message kept.
            var ex = Assert.Throws<UserDbException>(() => new Adapter().Handle(new DbEntityValidationException("invalid entity")));
            Assert.Equal(UserDbException.Err.DbNotResolved, ex.ErrorCode);
            Assert.Contains("invalid entity", ex.Message);
        }

        [Fact]
        public void SqlErrorInsideAnUpdateErrorIsWrapped()
        {
            // SqlException has no public constructor, so an empty instance is made without running
            // one.
            var sql = (SqlException)FormatterServices.GetUninitializedObject(typeof(SqlException));
            // The SqlException sits two levels below the update error, so the search reaches past
            // the direct inner exception.
            var result = new Adapter().Handle(new DbUpdateException("update failed", new InvalidOperationException("inner", sql)));
            var db = Assert.IsType<UserDbException>(result);
            Assert.Same(sql, db.InnerException);
        }

        [Fact]
        public void OtherErrorsComeBackAsTheirInnermostException()
        {
            var innermost = new TimeoutException();
            // The chain outer, middle, innermost returns the TimeoutException; an exception
            // without an inner one is returned as itself.
            Assert.Same(innermost, new Adapter().Handle(new InvalidOperationException("outer", new ArgumentException("middle", innermost))));
            var single = new InvalidOperationException("alone");
            Assert.Same(single, new Adapter().Handle(single));
        }

        [Fact]
        public void SipPasswordHashIsTheDigestHa1InBase64()
        {
            // RFC 2617: HA1 of "Mufasa:testrealm@host.com:Circle Of Life" is 939e7578ed9e3c518a452acee763bce9.
            var expected = Convert.ToBase64String(new byte[] { 0x93, 0x9e, 0x75, 0x78, 0xed, 0x9e, 0x3c, 0x51, 0x8a, 0x45, 0x2a, 0xce, 0xe7, 0x63, 0xbc, 0xe9 });
            Assert.Equal(expected, LoginDataAdapter.Md5HashPassword("Mufasa", "testrealm@host.com", "Circle Of Life"));
        }

        [Fact]
        public void StoredPasswordsAreSaltedHashesThatMatchOnlyTheirPassword()
        {
            // Setting Password fills Salt and IpPbxPasswordHash; two users with the same password
            // still get different salts and so different hashes.
            var first = new UserCredentials { Password = "Secret1!" };
            var second = new UserCredentials { Password = "Secret1!" };
            Assert.NotEqual(first.Salt, second.Salt);
            Assert.NotEqual(first.IpPbxPasswordHash, second.IpPbxPasswordHash);

            // A history entry holds only salt and hash, which is all IsPasswordMatching needs to
            // check a password against it.
            var history = new UserCredentialHistoryEntry { Salt = first.Salt, IpPbxPasswordHash = first.IpPbxPasswordHash };
            Assert.True(UserCredentials.IsPasswordMatching(history, "Secret1!"));
            Assert.False(UserCredentials.IsPasswordMatching(history, "Secret2!"));
        }
    }
}

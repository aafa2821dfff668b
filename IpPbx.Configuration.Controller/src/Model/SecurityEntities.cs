/*
 * Holds credential, identity, file and role rows, and UserCredentials is the only type here that
 * computes anything. Assigning its Password draws a random 16-byte salt, stores it as Base64 and
 * derives IpPbxPasswordHash through HashPassword. IsPasswordMatching calls the same HashPassword
 * to check a candidate password against a UserCredentialHistoryEntry. Both sides go through one
 * method with one iteration count and one output length, so a hash written by UserCredentials can
 * be compared with a history entry's hash. Changing either constant would make every earlier hash
 * stop matching.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Security.Cryptography;
using IpPbx.Configuration.Model.Entities;
using SWConfigDataSharedLib.Common;

namespace IpPbx.Configuration.Controller.Model
{
    // Credential and file entities of the configuration database that maps in Mapping configure.

    public class Credentials
    {
        public ICollection<AudioCodesLivePlatform> AudioCodesLivePlatforms { get; set; }
        public byte[] AuthenticationCertificateData { get; set; }
        public int Id { get; set; }
        public CredentialType CredentialType { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// PasswordEncrypted is raw bytes, unlike the Base64 strings UserCredentials keeps.
        /// </summary>
        public byte[] PasswordEncrypted { get; set; }
        public string PasswordThumbprint { get; set; }
        public string CertThumbprint { get; set; }        public ICollection<FederationEndpoint> FederationEndpoints { get; set; }
    }

    public class FederatedIdentity
    {
        public int UserId { get; set; }
        public FederationEndpointType FederationEndpointType { get; set; }
        public string Oid { get; set; }
        public string UniquePrincipalName { get; set; }
    }

    public class FileListEntry
    {
        public Guid FileId { get; set; }
        public string Name { get; set; }
        public FileEntryScope Scope { get; set; }
        public string Category { get; set; }
        public int? UserId { get; set; }
        public int? GroupId { get; set; }
        public bool Private { get; set; }
        public bool Hidden { get; set; }
        public DateTime LastModification { get; set; }
        public bool SystemFile { get; set; }
        public string Culture { get; set; }
        public string Description { get; set; }
        public bool ReadOnly { get; set; }
        public bool Compressed { get; set; }
        public int OriginalFileSize { get; set; }
        public int FileSize { get; set; }
        public FileDataLocation FileDataLocation { get; set; }
        public Guid FileDataId { get; set; }
    }

    public class FullUserCredentials
    {
        public int UserId { get; set; }
        public string Login { get; set; }
        public string IpPbxPasswordHash { get; set; }
        public string Salt { get; set; }
        public DateTimeOffset? NotValidAfter { get; set; }
        public bool Expired { get; set; }
        public bool Locked { get; set; }
        public string TenantDomain { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// IsPasswordMatching reads only Salt and IpPbxPasswordHash from this entry.
    /// </summary>
    public class UserCredentialHistoryEntry
    {
        public int Id { get; set; }
        public string Login { get; set; }
        public int UserId { get; set; }
        public string IpPbxPasswordHash { get; set; }
        public string Salt { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
    }

    public class UserCredentials
    {
        /// <summary>
        /// Sets the number of PBKDF2 iterations. Every stored hash depends on this value, so
        /// changing it makes existing hashes stop matching.
        /// </summary>
        private const int HashIterations = 10000;
        /// <summary>
        /// Holds the plain text in memory for as long as the object lives; the [NotMapped] property
        /// keeps it out of the database mapping.
        /// </summary>
        private string password;

        public int UserId { get; set; }
        public string Login { get; set; }
        public string IpPbxPasswordHash { get; set; }
        public string Salt { get; set; }
        public DateTimeOffset? NotValidAfter { get; set; }
        public bool Expired { get; set; }

        /// <summary>
        /// The plain password, never stored: setting it draws a new salt and keeps the salted
        /// hash in IpPbxPasswordHash.
        /// </summary>
        [NotMapped]
        public string Password
        {
            get { return password; }
            set
            {
                password = value;
                // Null clears only the plain value: Salt and IpPbxPasswordHash keep their previous
                // values, so a null assignment does not wipe a loaded user's hash.
                if (value == null)
                {
                    return;
                }
                // Draws a new salt on every set, so the same password gives a different hash each
                // time it is assigned. The 16 bytes encode to 24 Base64 characters.
                var salt = new byte[16];
                using (var random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(salt);
                }
                Salt = Convert.ToBase64String(salt);
                // Hashes with the salt just stored, so Salt and IpPbxPasswordHash always form a
                // pair that HashPassword can reproduce.
                IpPbxPasswordHash = HashPassword(value, Salt);
            }
        }

        /// <summary>
        /// PBKDF2 of the password with the stored salt, Base64 encoded.
        /// </summary>
        public static string HashPassword(string password, string salt)
        {
            // This constructor uses HMAC-SHA1 as the pseudo-random function. FromBase64String
            // throws FormatException for text that is not Base64, and the constructor throws if
            // the decoded salt is shorter than 8 bytes or the password is null.
            using (var derive = new Rfc2898DeriveBytes(password, Convert.FromBase64String(salt), HashIterations))
            {
                // The 32 derived bytes encode to a 44-character Base64 string.
                return Convert.ToBase64String(derive.GetBytes(32));
            }
        }

        /// <summary>
        /// Whether the password is the one the entry holds the hash of.
        /// </summary>
        public static bool IsPasswordMatching(UserCredentialHistoryEntry entry, string password)
        {
            // A null entry, null salt or null password returns false without hashing. A non-null
            // salt that is not Base64 still throws inside HashPassword. The match is an ordinal
            // equality test of the two Base64 strings.
            return entry?.Salt != null && password != null && entry.IpPbxPasswordHash == HashPassword(password, entry.Salt);
        }
    }

    public class UserLegacyViewEntry
    {
        public int UserId { get; set; }
        public string Name { get; set; }
        public string Login { get; set; }
        public bool IpPbxLoginAllowed { get; set; }
        public bool PasswordExpired { get; set; }
        public byte[] IpPbxPassword { get; set; }
    }

    public class UserPasswordResetRequest
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string Token { get; set; }
        public string Url { get; set; }
        public DateTimeOffset NotValidAfter { get; set; }
        public string EMailAddress { get; set; }
        public string Login { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
    }

    public class UserRole
    {
        public int UserId { get; set; }
        public string RoleName { get; set; }
    }
}

/*
 * One queued client-certificate request: target user id and change-log author name.
 */
namespace RenviLix.Security.Certificates {
    internal class CertificationCreation {
        public int UserId { get; set; }

        public string AdminUserName { get; set; }
    }
}

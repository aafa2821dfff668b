/*
 * Holds a root and a server certificate thumbprint, which callers can read, and a password, which
 * callers can set but not read.
 */
using System.Windows.Forms;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Management;

using Microsoft.Win32;
using System.Net.Http;


namespace WizPageCertificateAuto
{
  class WorkThread
    {
        private string m_rootThumbprint;
        private string m_serverThumbprint;
        private string m_password;

        public string rootThumbprint
        {
            get
            {
                return m_rootThumbprint;
            }
        }

        public string serverThumbprint
        {
            get
            {
                return m_serverThumbprint;
            }
        }

        /// <summary>
        /// Write-only: with no getter, the stored password can be read only from inside this class.
        /// </summary>
        public string password
        {
            set
            {
                m_password = value;
            }
        }
    }
}

/*
 * Holds the state of a directory-related work thread in a nested class: a progress percent clamped
 * on read, progress and check-data messages, a directory, domain, user name and password, and an
 * error flag. Callers can only read these through getters, because the class gives them no setters
 * or other methods to change any field.
 */
using System;
using System.Runtime.InteropServices;
using System.Data.SqlClient;

/// <summary>
/// With no instance fields, the struct's 936-byte size comes from this attribute alone.
/// </summary>
[global::System.Runtime.InteropServices.StructLayoutAttribute(global::System.Runtime.InteropServices.LayoutKind.Sequential, Size = 936)]
internal struct CWizPageFileDataPosDir
{
    public class WorkThread
    {
        int m_iProgress;
        string m_strProgressMsg;
        string m_strDirectory;
        string m_strDomain;
        string m_strUsername;
        string m_strPassword;
        string m_strMessageCheckData;
        bool m_bHasError;


        public int ProgressPercent
        {
            get
            {
                // Clamps the stored value to -1..100, so 250 reads as 100 and -3 reads as -1.
                return Math.Max(-1, Math.Min(m_iProgress, 100));
            }
        }

        public string ProgressMessage
        {
            get
            {
                return m_strProgressMsg;
            }
        }
        public string MessageCheckData
        {
            get
            {
                return m_strMessageCheckData;
            }
        }

        public string Directory
        {
            get
            {
                return m_strDirectory;
            }
        }
        public string Domain
        {
            get
            {
                return m_strDomain;
            }
        }
        public string Username
        {
            get
            {
                return m_strUsername;
            }
        }
        public string Passoword
        {
            get
            {
                return m_strPassword;
            }
        }
        public bool HasError
        {
            // Marshals the returned flag as a single byte when the getter is called from unmanaged
            // code.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_bHasError;
            }
        }
    };
}

/*
 * Holds progress state for a work thread in a nested class: a percent clamped on read, a progress
 * message, a check-data message and a default directory set by callers.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;


/// <summary>
/// The struct has no fields of its own, so this attribute alone gives it its 408-byte size.
/// </summary>
[global::System.Runtime.InteropServices.StructLayoutAttribute(global::System.Runtime.InteropServices.LayoutKind.Sequential, Size = 408)]
internal struct CWizPageFileDataPos
{
    public class WorkThread
    {
        int m_iProgress;
        string m_strProgressMsg;
        string m_strDefaultDirectory;
        string m_strMessageCheckData;

        public int ProgressPercent
        {
            get
            {
                // Clamps the stored value to -1..100, so 150 reads as 100 and -7 reads as -1.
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

        public void SetDefaultDirectory(string strDirectory)
        {
            m_strDefaultDirectory = strDirectory;
        }
    }
};

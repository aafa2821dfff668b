/*
 * Replaces {key} placeholders with values from the application settings, both in plain strings and
 * in the text of a Windows Forms control tree.
 */
using System;
using System.Windows.Forms;
using TraceTool.Properties;

namespace TraceTool.Classes
{
    public static class StringConfigParser
    {
        /// <summary>
        /// Each pass takes the first '{' and the first '}', then replaces every copy of that
        /// placeholder. A known key gives its value, for example {OemName} gives the OemName
        /// setting. An unknown key, whose lookup throws, loses its braces: {Foo} becomes Foo. The
        /// loop ends when a brace is missing or '}' comes first, as in a}b{c.
        /// </summary>
        public static string Replace(string str)
        {
            string localStr = str;
            while (true)
            {
                int openIndex = localStr.IndexOf('{');
                int closeIndex = localStr.IndexOf('}');
                if (openIndex < 0 || closeIndex < 0 || openIndex >= closeIndex)
                {
                    return localStr;
                }
                string pattern = localStr.Substring(openIndex, closeIndex - openIndex + 1);
                string key = pattern.Substring(1, pattern.Length - 2);
                object value = null;
                try
                {
                    value = Settings.Default[key];
                }
                catch
                {
                    // ignored
                }
                if (value == null)
                {
                    localStr = localStr.Replace(pattern, key);
                }
                else
                {
                    localStr = localStr.Replace(pattern, value.ToString());
                }
            }
        }

        /// <summary>
        /// Depth-first over the control tree. Empty texts are left alone, and a read-only
        /// collection is skipped together with all its children.
        /// </summary>
        public static void ReplaceControlText(Control.ControlCollection controls)
        {
            if (controls.IsReadOnly)
            {
                return;
            }
            foreach (Control con in controls)
            {
                if (!String.IsNullOrEmpty(con.Text))
                {
                    con.Text = StringConfigParser.Replace(con.Text);
                }
                if (con.Controls.Count > 0)
                {
                    ReplaceControlText(con.Controls);
                }
            }
        }
    }
}

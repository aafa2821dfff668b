using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace TraceTool
{
    /// <summary>
    /// Appends lines of RTF text to a RichTextBox in one colour each; callable from a worker thread.
    /// </summary>
    public class RtfLineWriter
    {
        private readonly RichTextBox richTextBox;
        private readonly List<Color> colors = new List<Color>();
        private readonly StringBuilder lines = new StringBuilder();

        public RtfLineWriter(RichTextBox richTextBox)
        {
            this.richTextBox = richTextBox;
        }

        public void Clear()
        {
            lines.Clear();
            richTextBox.Clear();
        }

        /// <summary>Adds the line; the box is given the whole document again.</summary>
        public void WriteLine(string rtfText, Color color)
        {
            if (richTextBox.InvokeRequired)
            {
                richTextBox.BeginInvoke(new Action<string, Color>(WriteLine), rtfText, color);
                return;
            }
            if (!colors.Contains(color))
            {
                colors.Add(color);
            }
            lines.Append(@"\cf").Append(colors.IndexOf(color) + 1).Append(' ').Append(rtfText).Append(@"\par").AppendLine();
            var rtf = new StringBuilder(@"{\rtf1\ansi{\colortbl;");
            foreach (var c in colors)
            {
                rtf.AppendFormat(@"\red{0}\green{1}\blue{2};", c.R, c.G, c.B);
            }
            richTextBox.Rtf = rtf.Append('}').Append(lines).Append('}').ToString();
            richTextBox.Select(richTextBox.TextLength, 0);
            richTextBox.ScrollToCaret();
        }

        /// <summary>
        /// Makes plain text safe inside RTF: backslash and braces are escaped, line breaks become
        /// \line and characters beyond ASCII become \u escapes.
        /// </summary>
        public static string Escape(string text)
        {
            var sb = new StringBuilder();
            foreach (var c in text ?? "")
            {
                if (c == '\\' || c == '{' || c == '}')
                {
                    sb.Append('\\').Append(c);
                }
                else if (c == '\n')
                {
                    sb.Append(@"\line ");
                }
                else if (c > 127)
                {
                    sb.Append(@"\u").Append((int)(short)c).Append('?');
                }
                else if (c != '\r')
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}

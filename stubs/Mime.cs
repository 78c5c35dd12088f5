// Stand-in for the mail server's MIME API (part of a host program that can't run here): a message
// read from RFC 5322 text and written back the same way, with only the members that the agent,
// the example and the tests call.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Exchange.Data.Mime
{
    /// <summary>
    /// Header fields named by id; each id's name is the field name.
    /// </summary>
    public enum HeaderId
    {
        Sender
    }

    /// <summary>
    /// A node of the message with its child nodes.
    /// </summary>
    public abstract class MimeNode
    {
        internal readonly List<MimeNode> oChildren = new List<MimeNode>();

        public MimeNode AppendChild(MimeNode oNode)
        {
            oChildren.Add(oNode);
            return oNode;
        }

        public void RemoveAll()
        {
            oChildren.Clear();
        }

        public Enumerator<MimeNode> GetEnumerator()
        {
            return new Enumerator<MimeNode>(oChildren);
        }

        /// <summary>
        /// Walks a copy of the children; Current is null before the first and past the last.
        /// </summary>
        public class Enumerator<T> where T : MimeNode
        {
            private readonly List<MimeNode> oNodes;
            private int iIndex = -1;

            internal Enumerator(List<MimeNode> oNodes)
            {
                this.oNodes = new List<MimeNode>(oNodes);
            }

            public bool MoveNext()
            {
                return ++iIndex < oNodes.Count;
            }

            public T Current
            {
                get
                {
                    return (iIndex >= 0 && iIndex < oNodes.Count) ? (T)oNodes[iIndex] : null;
                }
            }
        }
    }

    /// <summary>
    /// One address: "Name &lt;address&gt;", or the bare address when there is no name.
    /// </summary>
    public class MimeRecipient : MimeNode
    {
        public MimeRecipient(string strDisplayName, string strEmail)
        {
            DisplayName = strDisplayName ?? "";
            Email = strEmail;
        }

        public string DisplayName { get; private set; }

        public string Email { get; private set; }

        public override string ToString()
        {
            if (string.IsNullOrEmpty(DisplayName))
            {
                return Email;
            }
            string strName = DisplayName;
            // A name with characters other than atext and spaces goes in quotes.
            if (Regex.IsMatch(strName, @"[^\w !#$%&'*+/=?^`{|}~-]"))
            {
                strName = "\"" + strName.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            }
            return strName + " <" + Email + ">";
        }
    }

    /// <summary>
    /// One header field. An address header (From, Sender, To, Cc) holds its addresses as
    /// MimeRecipient children, and its value is written from them.
    /// </summary>
    public class Header : MimeNode
    {
        private static readonly Regex oAddressPattern = new Regex(
            "(?:(?:\"(?<name>(?:[^\"\\\\]|\\\\.)*)\"|(?<name>[^\",<]*?))\\s*<(?<addr>[^>]*)>|(?<addr>[^\\s,<>\"]+))");
        private string strValue;

        internal Header(string strName, string strValue)
        {
            Name = strName;
            Value = strValue;
        }

        internal string Name { get; private set; }

        private bool IsAddressHeader
        {
            get
            {
                return Array.Exists(new string[] { "From", "Sender", "To", "Cc" }, s => string.Equals(s, Name, StringComparison.OrdinalIgnoreCase));
            }
        }

        public string Value
        {
            get
            {
                if (!IsAddressHeader)
                {
                    return strValue;
                }
                List<string> arAddresses = new List<string>();
                foreach (MimeRecipient oRecipient in this)
                {
                    arAddresses.Add(oRecipient.ToString());
                }
                return string.Join(", ", arAddresses);
            }
            internal set
            {
                strValue = value;
                if (IsAddressHeader)
                {
                    RemoveAll();
                    foreach (Match oMatch in oAddressPattern.Matches(value))
                    {
                        string strName = Regex.Replace(oMatch.Groups["name"].Value.Trim(), @"\\(.)", "$1");
                        AppendChild(new MimeRecipient(strName, oMatch.Groups["addr"].Value.Trim()));
                    }
                }
            }
        }
    }

    /// <summary>
    /// The header fields of a part, in order; names match without regard to case.
    /// </summary>
    public class HeaderList : MimeNode
    {
        public Header FindFirst(string strName)
        {
            foreach (Header oHeader in this)
            {
                if (string.Equals(oHeader.Name, strName, StringComparison.OrdinalIgnoreCase))
                {
                    return oHeader;
                }
            }
            return null;
        }

        public Header FindFirst(HeaderId eHeaderId)
        {
            return FindFirst(eHeaderId.ToString());
        }

        public void RemoveAll(HeaderId eHeaderId)
        {
            oChildren.RemoveAll(o => string.Equals(((Header)o).Name, eHeaderId.ToString(), StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A part: its header fields and its body, kept as it was read.
    /// </summary>
    public class MimePart : MimeNode
    {
        private readonly HeaderList oHeaders = new HeaderList();

        public HeaderList Headers
        {
            get { return oHeaders; }
        }

        internal string Body { get; set; }
    }

    /// <summary>
    /// A message read from RFC 5322 text: folded header lines are joined, the body is kept as is,
    /// and ToString writes it back with the line ending the text used.
    /// </summary>
    public class MimeDocument
    {
        private readonly MimePart oRootPart = new MimePart();
        private readonly string strNewLine;

        internal MimeDocument(string strText)
        {
            strNewLine = strText.Contains("\r\n") ? "\r\n" : "\n";
            string[] arLines = strText.Split('\n');
            string strField = null;
            int iLine = 0;
            for (; iLine < arLines.Length; iLine++)
            {
                string strLine = arLines[iLine].TrimEnd('\r');
                if (strLine.Length == 0)
                {
                    break;
                }
                if ((strField != null) && ((strLine[0] == ' ') || (strLine[0] == '\t')))
                {
                    strField += strLine;
                    continue;
                }
                AddField(strField);
                strField = strLine;
            }
            AddField(strField);
            oRootPart.Body = string.Join("\n", arLines, Math.Min(iLine + 1, arLines.Length), Math.Max(arLines.Length - iLine - 1, 0));
        }

        public MimePart RootPart
        {
            get { return oRootPart; }
        }

        private void AddField(string strField)
        {
            int iColon = (strField == null) ? -1 : strField.IndexOf(':');
            if (iColon > 0)
            {
                oRootPart.Headers.AppendChild(new Header(strField.Substring(0, iColon).Trim(), strField.Substring(iColon + 1).Trim()));
            }
        }

        public override string ToString()
        {
            StringBuilder oText = new StringBuilder();
            foreach (Header oHeader in oRootPart.Headers)
            {
                oText.Append(oHeader.Name + ": " + oHeader.Value + strNewLine);
            }
            return oText.Append(strNewLine).Append(oRootPart.Body).ToString();
        }
    }
}

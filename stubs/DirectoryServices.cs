// Stand-in for System.DirectoryServices (Active Directory can't be had here, and the real package
// runs on Windows alone): the directory is read from the LDIF file named by the environment
// variable DIRECTORY_LDIF, and only the members that the agent calls are served.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    /// <summary>
    /// One LDIF record: its DN and its attributes, names in any case; "attr:: base64" values are
    /// byte[], the others strings. The rootDSE is the record with the empty DN.
    /// </summary>
    internal class LdifRecord : Dictionary<string, List<object>>
    {
        internal LdifRecord() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        internal string Dn { get; set; }

        /// <summary>
        /// Reads the file anew (RFC 2849): records split by blank lines, a line starting with a
        /// space continues the one before, "#" starts a comment.
        /// </summary>
        internal static List<LdifRecord> Load()
        {
            List<string> arLines = new List<string>();
            foreach (string strLine in File.ReadAllLines(Environment.GetEnvironmentVariable("DIRECTORY_LDIF")))
            {
                if (strLine.StartsWith(" ") && (arLines.Count > 0))
                {
                    arLines[arLines.Count - 1] += strLine.Substring(1);
                }
                else
                {
                    arLines.Add(strLine);
                }
            }
            List<LdifRecord> arRecords = new List<LdifRecord>();
            LdifRecord oRecord = null;
            foreach (string strLine in arLines)
            {
                int iColon = strLine.IndexOf(':');
                if (strLine.StartsWith("#") || (iColon < 0))
                {
                    // A blank line ends the record.
                    oRecord = (strLine.Trim().Length == 0) ? null : oRecord;
                    continue;
                }
                if (oRecord == null)
                {
                    oRecord = new LdifRecord();
                    arRecords.Add(oRecord);
                }
                string strName = strLine.Substring(0, iColon);
                bool bBase64 = strLine.Substring(iColon + 1).StartsWith(":");
                string strValue = strLine.Substring(iColon + (bBase64 ? 2 : 1)).Trim();
                if (string.Equals(strName, "dn", StringComparison.OrdinalIgnoreCase))
                {
                    oRecord.Dn = strValue;
                    continue;
                }
                List<object> arValues;
                if (!oRecord.TryGetValue(strName, out arValues))
                {
                    oRecord[strName] = arValues = new List<object>();
                }
                arValues.Add(bBase64 ? (object)Convert.FromBase64String(strValue) : strValue);
            }
            return arRecords;
        }
    }

    /// <summary>
    /// An entry named by "LDAP://rootdse", "GC://rootdse", "GC://host" (the whole directory) or
    /// "LDAP://host/DN". It is looked up when used, and fails then if its DN isn't there.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        internal readonly string strServer;
        internal readonly string strDn;

        public DirectoryEntry(string strPath)
        {
            Match oMatch = Regex.Match(strPath, "^([A-Za-z]+://[^/]*)/?(.*)$");
            strServer = oMatch.Groups[1].Value;
            if (strServer.EndsWith("://rootdse", StringComparison.OrdinalIgnoreCase))
            {
                strDn = "";
            }
            else if (oMatch.Groups[2].Value.Length > 0)
            {
                strDn = oMatch.Groups[2].Value;
            }
        }

        public PropertyCollection Properties
        {
            get
            {
                LdifRecord oRecord = LdifRecord.Load().Find(o => string.Equals(o.Dn, strDn, StringComparison.OrdinalIgnoreCase));
                if (oRecord == null)
                {
                    throw new InvalidOperationException("There is no such object in the directory: " + strServer + "/" + strDn);
                }
                return new PropertyCollection(oRecord);
            }
        }

        /// <summary>
        /// Serves "GET": the value of the attribute named by the one argument.
        /// </summary>
        public object Invoke(string strMethodName, params object[] arArgs)
        {
            return Properties[(string)arArgs[0]].Value;
        }

        public void Dispose()
        {
        }
    }

    public class PropertyCollection
    {
        private readonly LdifRecord oRecord;

        internal PropertyCollection(LdifRecord oRecord)
        {
            this.oRecord = oRecord;
        }

        public PropertyValueCollection this[string strName]
        {
            get
            {
                List<object> arValues;
                return new PropertyValueCollection(oRecord.TryGetValue(strName, out arValues) ? arValues : new List<object>());
            }
        }
    }

    /// <summary>
    /// An attribute's values; Value is null, the one value, or an array of them.
    /// </summary>
    public class PropertyValueCollection : List<object>
    {
        internal PropertyValueCollection(List<object> arValues) : base(arValues)
        {
        }

        public object Value
        {
            get { return (Count == 0) ? null : (Count == 1) ? this[0] : ToArray(); }
        }
    }

    /// <summary>
    /// Searches the subtree under its root entry. The filter is an "(&amp;...)" of equality items
    /// or a single one; "*" is a wildcard, "\XX" an escaped character, names and values match
    /// without regard to case, and any value of an attribute may match.
    /// </summary>
    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry oSearchRoot;

        public DirectorySearcher(DirectoryEntry oSearchRoot)
        {
            this.oSearchRoot = oSearchRoot;
        }

        public string Filter { get; set; }

        public SearchResult FindOne()
        {
            SearchResultCollection arResults = FindAll();
            return (arResults.Count > 0) ? arResults[0] : null;
        }

        public SearchResultCollection FindAll()
        {
            SearchResultCollection arResults = new SearchResultCollection();
            foreach (LdifRecord oRecord in LdifRecord.Load())
            {
                // The rootDSE is in no subtree.
                if (string.IsNullOrEmpty(oRecord.Dn))
                {
                    continue;
                }
                bool bInSubtree = (oSearchRoot.strDn == null) || string.Equals(oRecord.Dn, oSearchRoot.strDn, StringComparison.OrdinalIgnoreCase)
                    || oRecord.Dn.EndsWith("," + oSearchRoot.strDn, StringComparison.OrdinalIgnoreCase);
                if (bInSubtree && Matches(oRecord))
                {
                    arResults.Add(new SearchResult(oSearchRoot.strServer + "/" + oRecord.Dn));
                }
            }
            return arResults;
        }

        private bool Matches(LdifRecord oRecord)
        {
            foreach (Match oItem in Regex.Matches(Filter, @"\(([^()&|!=]+)=([^()]*)\)"))
            {
                List<string> arParts = new List<string>();
                foreach (string strPart in oItem.Groups[2].Value.Split('*'))
                {
                    string strText = Regex.Replace(strPart, "\\\\([0-9A-Fa-f]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                    arParts.Add(Regex.Escape(strText));
                }
                Regex oPattern = new Regex("^" + string.Join(".*", arParts) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                List<object> arValues;
                if (!oRecord.TryGetValue(oItem.Groups[1].Value, out arValues) || !arValues.Exists(o => (o is string) && oPattern.IsMatch((string)o)))
                {
                    return false;
                }
            }
            return true;
        }

        public void Dispose()
        {
        }
    }

    public class SearchResultCollection : List<SearchResult>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        internal SearchResult(string strPath)
        {
            Path = strPath;
        }

        /// <summary>
        /// The root's scheme and host, "/", and the entry's DN.
        /// </summary>
        public string Path { get; private set; }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(Path);
        }
    }
}

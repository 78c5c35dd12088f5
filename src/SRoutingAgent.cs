/*
 * Rewrites the Sender header of outgoing messages so that users can send from another address by
 * choosing a message classification whose display name reads "From: address". When a message has
 * been categorized, the handler reads the classification GUID from the MIME headers.
 * getNonDefaultAddress then looks up that classification's display name in Active Directory, first
 * at a fixed configuration path and then through a Global Catalog search. It parses the address
 * out of that name and checks the sender's right to use it. If the check passes, the address goes
 * into the Sender header. If it fails, the recipient is removed with a 571 failure notice.
 * Directory and parsing errors are mostly caught by empty catch blocks and turned into empty
 * strings, which leave the message untouched.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.DirectoryServices;

using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Mime;

using System.Security.Cryptography;
using Microsoft.Win32;


/// <summary>
/// A routing agent that lets users of a Microsoft Exchange system choose
/// the sender address of an outgoing message through a message classification.
/// </summary>
/// 
public class SRoutingAgent : RoutingAgent
{
    // The SMTP server this agent runs on.
    private SmtpServer server;
    /// <summary>
    /// Each memberOf DN of the sender is tested with StartsWith against this value, so a group with
    /// this exact common name grants the right in any container. The trailing comma keeps a DN such
    /// as CN=SendAsAnyoneX from matching.
    /// </summary>
    private static string SAAGroupDNLeftPart = "CN=SendAsAnyone,";
    /// <summary>
    /// Registry path under HKEY_LOCAL_MACHINE whose value names ExistValReg searches.
    /// </summary>
    private static string sSubKey="SOFTWARE\\GarnoVo\\ChooseFromOWA2007";

    /// <summary>
    /// The handler is attached here, so every message that reaches the categorized stage on this
    /// server passes through SRoutingAgent_OnCategorizedMessage.
    /// </summary>
    public SRoutingAgent(SmtpServer server)
    {
        this.server = server;
        this.OnCategorizedMessage += new CategorizedMessageEventHandler(SRoutingAgent_OnCategorizedMessage);
    }

    /// <summary>
    /// Processes only interpersonal messages whose first recipient is outside the organization. Any
    /// lookup that yields nothing ends the handler without changing the message.
    /// </summary>
    private void SRoutingAgent_OnCategorizedMessage(CategorizedMessageEventSource source, QueuedMessageEventArgs e)
    {
        MailItem oMailItem = null;
        try
        {
            oMailItem = e.MailItem;
        }
        catch
        {
        }
        if (oMailItem != null)
        {
            EmailMessage email = null;
            try
            {
                email = oMailItem.Message;
            }
            catch
            {
            }
            // Reports and similar non-interpersonal messages are skipped.
            if ((email != null) && (email.IsInterpersonalMessage))
            {
                bool IsInCorporation = false;
                try
                {
                    // Only the first recipient's domain is checked. If Find returns no accepted
                    // domain, the resulting exception is caught and the flag stays false, so
                    // unknown domains are treated as outside the organization and the message is
                    // processed.
                    IsInCorporation = server.AcceptedDomains.Find(oMailItem.Recipients[0].Address.DomainPart).IsInCorporation;
                }
                catch
                {
                }

                if (IsInCorporation==false)
                {
                    HeaderList oHeaderList = email.MimeDocument.RootPart.Headers;

                    string strClassificationGUID = "";
                    try
                    {
                        // With no classification header, FindFirst gives null, the exception is
                        // caught, and the GUID stays empty; both directory lookups return empty
                        // for an empty GUID, so the message passes unchanged.
                        strClassificationGUID = oHeaderList.FindFirst("x-ms-exchange-organization-classification").Value.Trim();
                    }
                    catch
                    {
                    }

                    string strSendAsDisplayName="";
                    string sProhibitedAddress="";                    
                    // Three outcomes are possible: a permitted address is returned; an empty
                    // return with sProhibitedAddress set means the requested address was refused;
                    // both empty means the classification is not a "From:" request at all.
                    string strSendAsActualAddress=getNonDefaultAddress(strClassificationGUID, oMailItem.FromAddress, out strSendAsDisplayName, out sProhibitedAddress);
                    if (string.IsNullOrEmpty(strSendAsActualAddress))
                    {
                        // The refused case is told apart from "no request" only by
                        // sProhibitedAddress, which getNonDefaultAddress fills before it checks
                        // permission.
                        if (!string.IsNullOrEmpty(sProhibitedAddress))
                        {
                            string sStatusCode="571";
                            string sEnhancedStatusCode="";        
                            SmtpResponse oSmtpResponse=new SmtpResponse(sStatusCode,sEnhancedStatusCode,"(ChooseFromOWA2007) You have no right to send from <"+sProhibitedAddress+">");
                            // Only the first recipient is removed, and a failure DSN carrying the
                            // 571 response is generated for it. Returning here leaves the Sender
                            // header and subject untouched.
                            oMailItem.Recipients.Remove(oMailItem.Recipients[0],DsnType.Failure,oSmtpResponse);
                            //notification we don't have a right to send ftom this address
                            return;
                        }
                    }
                    else
                    {
                        // A classification of the form "From: address", with no display-name part,
                        // keeps the display name the message already had.
                        if (string.IsNullOrEmpty(strSendAsDisplayName))
                        {
                            strSendAsDisplayName = email.From.DisplayName;
                        }

                        MimeRecipient oMimeRecipient = null;
                        try
                        {
                            oMimeRecipient = new MimeRecipient(strSendAsDisplayName, strSendAsActualAddress);
                        }
                        catch
                        {
                        }

                        if (oMimeRecipient != null)
                        {
                            MimeNode oSenderHeader = null;
                            try
                            {
                                oSenderHeader = oHeaderList.FindFirst(HeaderId.Sender);
                            }
                            catch
                            {
                            }
                            
                            // A message without a Sender header gets no address rewrite, although
                            // its subject is still prefixed below.
                            if (oSenderHeader != null)
                            {
                                try
                                {
                                    MimeNode.Enumerator<MimeNode> oMimeNodeEnumerator=oSenderHeader.GetEnumerator();
                                    try
                                    {
                                        oMimeNodeEnumerator.MoveNext();
                                    }
                                    catch
                                    {
                                    }
                                    // The rewrite runs only when the existing Sender header has at
                                    // least one child node, so an empty Sender header is left as
                                    // it is.
                                    if (oMimeNodeEnumerator.Current != null)
                                    {
                                       //delete all "Sender:" headers existing in the message
                                        try
                                        {
                                            // First every Sender header is taken out of the list.
                                            // The first one found is then cleared, given the new
                                            // address as its only child, and appended again, so
                                            // the message ends up with exactly one Sender header.
                                            oHeaderList.RemoveAll(HeaderId.Sender);
                                            oSenderHeader.RemoveAll();
                                            oSenderHeader.AppendChild(oMimeRecipient);
                                            oHeaderList.AppendChild(oSenderHeader);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            } 
                            // This runs whenever the new address could be built as a
                            // MimeRecipient, even if no Sender header was found to rewrite.
                            email.Subject = "[ChooseFromOWA2007 DEMO] " + email.Subject;
                        }
                    }
                }
            }
        }
    }

    private string getNonDefaultAddress(string strClassificationGUID, RoutingAddress oFromAddress, out string strSendAsDisplayName, out string sProhibitedAddress)
    {
        string oRetAddress = "";

        strSendAsDisplayName = "";
        sProhibitedAddress = "";
        // The fixed-path lookup is tried first and is cheap; the Global Catalog search, which
        // scans all "From:" classifications, runs only when it finds nothing.
        string strClassificationDisplayName = getClassificationDisplayNameAtFixedPath(strClassificationGUID);        
        if (string.IsNullOrEmpty(strClassificationDisplayName))
        {
            strClassificationDisplayName = getClassificationDisplayNameFromGlobalCatalog(strClassificationGUID);
        }
        if (!string.IsNullOrEmpty(strClassificationDisplayName))
        {
            // The "From: " prefix is matched ignoring case and must include the space; the
            // Substring(6) below relies on its length being exactly six characters.
            if (strClassificationDisplayName.StartsWith("From: ",StringComparison.OrdinalIgnoreCase))
            {
                string strAddr = strClassificationDisplayName.Substring(6).Trim();
                if (!string.IsNullOrEmpty(strAddr))
                {
                    // A value with no "@" is not treated as an address, and all outputs stay
                    // empty.
                    int iAtPos = strAddr.LastIndexOf("@");
                    if (iAtPos > -1)
                    {
                        string strSendAsAddress=strAddr;                        
                        string strAddrLocalPart="";
                        string strAddrDomainPart = "";
                        int iPos = strSendAsAddress.LastIndexOf(" ");
                        if ((iPos > -1) && (iPos < iAtPos))
                        {
                            strSendAsDisplayName = strSendAsAddress.Substring(0, iPos).Trim();
                            strSendAsAddress = strSendAsAddress.Substring(iPos).Trim();                            
                        }
                        // The trailing ">" is removed first and the text after the last "<" is
                        // kept next, so both "<a@b>" and "Name<a@b>" reduce to "a@b".
                        if (strSendAsAddress.EndsWith(">"))
                        {
                            strSendAsAddress = strSendAsAddress.Substring(0, strSendAsAddress.Length - 1);
                        }
                        int iAngleBracketPos = -1;
                        try
                        {
                            iAngleBracketPos = strSendAsAddress.LastIndexOf("<");
                        }
                        catch
                        {
                        }
                        // A "<" in the last position would leave nothing after it, so in that case
                        // the string is left as it is.
                        if ((iAngleBracketPos > -1) && (iAngleBracketPos < strSendAsAddress.Length - 1))
                        {
                            strSendAsAddress = strSendAsAddress.Substring(iAngleBracketPos + 1).Trim();
                        }
                        iAtPos = strSendAsAddress.LastIndexOf("@");
                        if (iAtPos > -1)
                        {
                            strAddrLocalPart = strSendAsAddress.Substring(0, iAtPos);
                            // The domain part keeps its leading "@", for example "@example.com",
                            // so the EndsWith test in MemberOfSendAsAnyoneGroup cannot match a
                            // domain such as "notexample.com".
                            strAddrDomainPart = strSendAsAddress.Substring(iAtPos);                            
                        }

                        string strLocalPart="";
                        try
                        {
                            strLocalPart=oFromAddress.LocalPart;
                        }
                        catch
                        {
                        }
                        // Without a readable sender local part, no permission check is done and
                        // every output stays empty, so the message passes unchanged.
                        if (!string.IsNullOrEmpty(strLocalPart))
                        {
                            if (string.IsNullOrEmpty(strAddrLocalPart))
                            {
                                // A bare "@domain" request takes the sender's own local part. Here
                                // strSendAsAddress still begins with "@", so plain concatenation
                                // yields a full address.
                                strSendAsAddress = strLocalPart + strSendAsAddress;
                            }
                            // This is set before the permission checks, so the caller can name the
                            // refused address when none of the checks succeed.
                            sProhibitedAddress = strSendAsAddress;
                            // The requested address is allowed outright when the address book
                            // resolves it to the same recipient as the envelope sender, for
                            // example one of the sender's own proxy addresses.
                            bool bMatched = server.AddressBook.IsSameRecipient(new RoutingAddress(strSendAsAddress), oFromAddress);
                            if (bMatched)
                            {
                                oRetAddress = strSendAsAddress;
                            }
                            else
                            {
                                string oProxyAddressMatches = "";
                                // The sender's full envelope address is looked up by its mail
                                // attribute; group membership allows any requested address.
                                bool bInSAAGroup = MemberOfSendAsAnyoneGroup(oFromAddress.ToString(), strAddrDomainPart, out oProxyAddressMatches);
                                if (bInSAAGroup)
                                {
                                    oRetAddress = strSendAsAddress;
                                }
                                else
                                {
                                    // Without the group right, the request can still fall back to
                                    // one of the sender's own secondary SMTP proxy addresses in
                                    // the requested domain, which then replaces the requested
                                    // address.
                                    if (!string.IsNullOrEmpty(oProxyAddressMatches))
                                    {
                                        oRetAddress = oProxyAddressMatches;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

      return oRetAddress;
    }

    /// <summary>
    /// Reads the classification object's displayName straight from a configuration-partition path
    /// built from the GUID. It finds only classifications stored under the organization container
    /// named in the path.
    /// </summary>
    private string getClassificationDisplayNameAtFixedPath(string strClassificationGUID)
    {
       string sDisplayName = "";
       
       if (string.IsNullOrEmpty(strClassificationGUID))
         return sDisplayName;

       DirectoryEntry oDRootEntry = null;
       try
       {
         // rootDSE of the default domain controller provides the host name and the configuration
         // naming context used to build the path.
         oDRootEntry = new DirectoryEntry("LDAP://rootdse");
       }
       catch
       {
       }

       if (oDRootEntry!=null)
       {
         string sDNSHostName = "";
         string sConfigurationNamingContext = "";
         try
         {
             sDNSHostName = oDRootEntry.Invoke("GET", new object[] { "dnshostname" }).ToString();
             sConfigurationNamingContext = oDRootEntry.Invoke("GET", new object[] { "configurationNamingContext" }).ToString();
         }
         catch
         {
         }
         DirectoryEntry oDEntry = null;
         string sLDAPDEntryPath = "";
         if ((!string.IsNullOrEmpty(sDNSHostName)) && (!string.IsNullOrEmpty(sConfigurationNamingContext)))
         {
             sLDAPDEntryPath = "LDAP://" + sDNSHostName + "/CN=" + strClassificationGUID;
             sLDAPDEntryPath = sLDAPDEntryPath + ",CN=Default,CN=Message Classifications,CN=Transport Settings,CN=First Organization,CN=Microsoft Exchange,CN=Services,";
             sLDAPDEntryPath = sLDAPDEntryPath + sConfigurationNamingContext;
             try
             {
                oDEntry = new DirectoryEntry(sLDAPDEntryPath);
             }
             catch
             {
             }
         }

            if (oDEntry != null)
            {
                try
                {
                   sDisplayName = oDEntry.Properties["displayName"].Value.ToString();
                }
                catch
                {
                }
            }
            // oDEntry is null when no path could be built; the empty catch absorbs the resulting
            // exception.
            try
            {
                oDEntry.Dispose();
            }
            catch
            {
            }
       }

         try
         {
           oDRootEntry.Dispose();
         }
         catch
         {
         }
       
       return sDisplayName;
    }

    /// <summary>
    /// Searches the Global Catalog for every classification whose displayName starts with "From:"
    /// and opens each one through LDAP until its msExchMessageClassificationID equals the GUID from
    /// the message header. Returns the matching displayName, or an empty string.
    /// </summary>
    private string getClassificationDisplayNameFromGlobalCatalog(string strClassificationGUID)
    {
       string sDisplayName = "";

       if (string.IsNullOrEmpty(strClassificationGUID))
         return sDisplayName;

       DirectoryEntry oDRootEntry = null;
       DirectoryEntry oDEntry = null;
       DirectorySearcher oDSearcher = null;
       DirectoryEntry oDClassificationEntry = null;
       try
       {
         oDRootEntry = new DirectoryEntry("GC://rootdse");         
       }
       catch
       {
       }

         if (oDRootEntry!=null)
         {
             string sDNSHostName = "";
             try
             {
                 sDNSHostName = oDRootEntry.Invoke("GET", new object[] { "dnshostname" }).ToString();
             }
             catch
             {
             }            
             string sGCLDAPDEntryPath = "";
             if (!string.IsNullOrEmpty(sDNSHostName))
             {
                   sGCLDAPDEntryPath = "GC://" + sDNSHostName;
                   try
                   {
                       oDEntry = new DirectoryEntry(sGCLDAPDEntryPath);
                   }
                   catch
                   {
                   }
             }
             if (oDEntry != null)
             {
                 try
                 {
                    oDSearcher = new DirectorySearcher(oDEntry);
                 }
                 catch
                 {
                 }
                 if (oDSearcher != null)
                 {
                     // The search returns only classifications that could produce a sender
                     // address; the GUID comparison happens per entry below.
                     oDSearcher.Filter = "(&(objectClass=msExchMessageClassification)(displayName=From:*))";
                     SearchResultCollection oSearchResultCollection = null;
                     try
                     {
                         oSearchResultCollection = oDSearcher.FindAll();
                     }
                     catch
                     {
                     }
                     if (oSearchResultCollection != null)
                     {
                         foreach (SearchResult oSearchResult in oSearchResultCollection)
                         {
                             // Each hit is reopened through LDAP instead of the Global Catalog,
                             // and the classification ID is read from that LDAP entry.
                             string sLDAPEntryPath = oSearchResult.Path.Replace("GC:", "LDAP:");
                             try
                             {
                                 // On the first pass oDClassificationEntry is still null, and the
                                 // resulting exception is caught.
                                 oDClassificationEntry.Dispose();
                             }
                             catch
                             {
                             }
                             oDClassificationEntry = null;
                             try
                             {
                                 oDClassificationEntry = new DirectoryEntry(sLDAPEntryPath);
                             }
                             catch
                             {
                             }
                             if (oDClassificationEntry != null)
                             {
                                 byte[] arMessageClassificationID = null;
                                 try
                                 {
                                     arMessageClassificationID = (byte[])oDClassificationEntry.Properties["msExchMessageClassificationID"].Value;
                                 }
                                 catch
                                 {
                                 }
                                 // A GUID is exactly 16 bytes; any other length is skipped, since
                                 // the Guid constructor would reject it.
                                 if ((arMessageClassificationID != null) && (arMessageClassificationID.Length == 16))
                                 {                                
                                     string strMessageClassificationID = "";
                                     try
                                     {
                                       Guid oMessageClassificationID = new Guid(arMessageClassificationID);
                                       // Guid.ToString() gives the hyphenated 36-character form,
                                       // so only a header in that form, in any letter case, can
                                       // match below.
                                       strMessageClassificationID = oMessageClassificationID.ToString().Trim();
                                     }
                                     catch
                                     {
                                     }
                                     if (string.Compare(strMessageClassificationID, strClassificationGUID, true) == 0)
                                     {
                                         try
                                         {
                                             sDisplayName = oDClassificationEntry.Properties["displayName"].Value.ToString();                                 
                                             // The first matching classification wins, even if a
                                             // later entry has the same ID.
                                             break;
                                         }
                                         catch
                                         {
                                             // A matching entry with no readable displayName also
                                             // ends the search, leaving the result empty.
                                             break;
                                         }
                                     }
                                 }
                             }
                         }
                         try
                         {
                             oSearchResultCollection.Dispose();
                         }
                         catch
                         {
                         }
                         oSearchResultCollection = null;                         
                     }
                 }
             }
         }

       // oDClassificationEntry holds only the last entry opened; entries from earlier loop passes
       // were disposed in the loop.
       try
       {
         oDClassificationEntry.Dispose();
       }
       catch
       {
       }

       try
       {
         oDSearcher.Dispose();
       }
       catch
       {
       }

       try
       {
         oDEntry.Dispose();
       }
       catch
       {
       }

       try
       {
         oDRootEntry.Dispose();
       }
       catch
       {
       }
       
       return sDisplayName;
    }

    /// <summary>
    /// Finds the user whose mail attribute equals the sender in the Global Catalog. Returns true if
    /// one of the user's memberOf DNs begins with SAAGroupDNLeftPart. Otherwise, through
    /// ProxyAddressMatches, it returns the first secondary SMTP proxy of that user in the requested
    /// domain.
    /// </summary>
    private bool MemberOfSendAsAnyoneGroup(string email, string ProxyAddressDomainPart, out string ProxyAddressMatches)
    {
       bool oRet = false;

       ProxyAddressMatches = "";
       DirectoryEntry oDRootEntry = null;
       DirectoryEntry oDEntry = null;
       DirectorySearcher oDSearcher = null;
       DirectoryEntry oDUserEntry = null;
       try
       {
         oDRootEntry = new DirectoryEntry("GC://rootdse");
       }
       catch
       {
       }
         if (oDRootEntry!=null)
         {
             string sDNSHostName = "";
             try
             {
                 sDNSHostName = oDRootEntry.Invoke("GET", new object[] { "dnshostname" }).ToString();
             }
             catch
             {
             }            
             string sGCLDAPDEntryPath = "";
             if (!string.IsNullOrEmpty(sDNSHostName))
             {
                   sGCLDAPDEntryPath = "GC://" + sDNSHostName;
                   try
                   {
                       oDEntry = new DirectoryEntry(sGCLDAPDEntryPath);
                   }
                   catch
                   {
                   }
             }
             if (oDEntry != null)
             {
                 try
                 {
                    oDSearcher = new DirectorySearcher(oDEntry);
                 }
                 catch
                 {
                 }
                 if (oDSearcher != null)
                 {
                     // The sender address is escaped so that characters such as "*" or ")" are
                     // matched literally instead of changing the filter.
                     oDSearcher.Filter = "(&(objectCategory=person)(objectClass=user)(mail=" + EscapeLdapFilterValue(email) + "))";
                     SearchResult oUserResult = null;
                     try
                     {
                         // FindOne takes the first user with this mail value; if none exists, both
                         // outputs stay false or empty.
                         oUserResult = oDSearcher.FindOne();
                     }
                     catch
                     {
                     }
                     if (oUserResult != null)
                     {
                         try
                         {
                             oDUserEntry = oUserResult.GetDirectoryEntry();
                         }
                         catch
                         {
                         }
                         if (oDUserEntry != null)
                         {
                             // memberOf lists only direct memberships, so membership through a
                             // nested group is not seen here.
                             foreach (string strGroup in oDUserEntry.Properties["MemberOf"])
                             {
                                 if (strGroup.StartsWith(SAAGroupDNLeftPart, StringComparison.OrdinalIgnoreCase))
                                 {
                                     oRet = true;
                                     break;
                                 }
                             }
                             if (oRet == false)
                             {
                                 foreach (string strProxyAddress in oDUserEntry.Properties["ProxyAddresses"])
                                 {
                                     if ((strProxyAddress.StartsWith("smtp:")) && (strProxyAddress.EndsWith(ProxyAddressDomainPart, StringComparison.OrdinalIgnoreCase)) && (strProxyAddress.Length > 5))
                                     {
                                         ProxyAddressMatches = strProxyAddress.Substring(5);
                                         break;
                                     }
                                 }
                             }
                         }
                     }
                 }
             }
         }

       // Any object that was never created is null here, and the empty catch absorbs the exception
       // its Dispose call raises; the same holds for the three disposals below.
       try
       {
         oDUserEntry.Dispose();
       }
       catch
       {
       }

       try
       {
         oDSearcher.Dispose();
       }
       catch
       {
       }

       try
       {
         oDEntry.Dispose();
       }
       catch
       {
       }

       try
       {
         oDRootEntry.Dispose();
       }
       catch
       {
       }

       return oRet;
    }

    /// <summary>
    /// Escapes the characters that are special in LDAP search filters as a backslash and two hex
    /// digits, as RFC 4515 requires. For example, "a*b" becomes "a\2ab". Null or empty input is
    /// returned as it is.
    /// </summary>
    private static string EscapeLdapFilterValue(string sValue)
    {
        if (string.IsNullOrEmpty(sValue))
            return sValue;

        StringBuilder oEscaped = new StringBuilder();
        foreach (char ch in sValue)
        {
            switch (ch)
            {
                case '\\': oEscaped.Append("\\5c"); break;
                case '*': oEscaped.Append("\\2a"); break;
                case '(': oEscaped.Append("\\28"); break;
                case ')': oEscaped.Append("\\29"); break;
                case '\0': oEscaped.Append("\\00"); break;
                default: oEscaped.Append(ch); break;
            }
        }
        return oEscaped.ToString();
    }

    /// <summary>
    /// Reports whether the registry key has a value with the given name, comparing names without
    /// regard to case. A missing key makes OpenSubKey return null, and the exception that follows
    /// is caught, giving false.
    /// </summary>
    private static bool ExistValReg(string KeyName)
    {
        bool oRet = false;
        try
        {
            RegistryKey rk = Registry.LocalMachine;
            RegistryKey rsubk = rk.OpenSubKey(sSubKey);
            String[] valueNames = rsubk.GetValueNames();
            foreach (string s in valueNames)
            {
                if (string.Compare(s, KeyName, true) == 0)
                {
                    oRet = true;
                    break;
                }
            }
        }
        catch
        {
        }
        return oRet;
    }
    
};

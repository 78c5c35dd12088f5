// Stand-in for the mail server's transport API (a host program that can't run here): the server
// with its accepted domains and address book, the mail item, the routing agent's event and the
// message, with only the members that the agent, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices;

using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace Microsoft.Exchange.Data.Transport
{
    /// <summary>
    /// The server an agent runs on.
    /// </summary>
    public class SmtpServer
    {
        private readonly AcceptedDomainCollection oAcceptedDomains;
        private readonly AddressBook oAddressBook = new AddressBook();

        public SmtpServer(IEnumerable<string> arAcceptedDomains)
        {
            oAcceptedDomains = new AcceptedDomainCollection(arAcceptedDomains);
        }

        public AcceptedDomainCollection AcceptedDomains
        {
            get { return oAcceptedDomains; }
        }

        public AddressBook AddressBook
        {
            get { return oAddressBook; }
        }
    }

    /// <summary>
    /// The host's accepted domains, matched without regard to case.
    /// </summary>
    public class AcceptedDomainCollection
    {
        private readonly HashSet<string> oDomains;

        internal AcceptedDomainCollection(IEnumerable<string> arDomains)
        {
            oDomains = new HashSet<string>(arDomains, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The accepted domain of that name, or null for any other domain.
        /// </summary>
        public AcceptedDomain Find(string strDomain)
        {
            return ((strDomain != null) && oDomains.Contains(strDomain)) ? new AcceptedDomain() : null;
        }
    }

    /// <summary>
    /// An accepted domain; every one of this host's is in the organisation.
    /// </summary>
    public class AcceptedDomain
    {
        public bool IsInCorporation
        {
            get { return true; }
        }
    }

    /// <summary>
    /// The address book, read from the directory stand-in.
    /// </summary>
    public class AddressBook
    {
        /// <summary>
        /// True when both addresses stand among the "smtp:" proxyAddresses (prefix in any case) of
        /// one directory entry.
        /// </summary>
        public bool IsSameRecipient(RoutingAddress oAddress1, RoutingAddress oAddress2)
        {
            foreach (LdifRecord oRecord in LdifRecord.Load())
            {
                List<object> arProxies;
                if (oRecord.TryGetValue("proxyAddresses", out arProxies)
                    && arProxies.Exists(o => string.Equals(o as string, "smtp:" + oAddress1, StringComparison.OrdinalIgnoreCase))
                    && arProxies.Exists(o => string.Equals(o as string, "smtp:" + oAddress2, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// An SMTP address, split at its last "@"; without one, all of it is the local part.
    /// </summary>
    public struct RoutingAddress
    {
        private readonly string strAddress;

        public RoutingAddress(string strAddress)
        {
            this.strAddress = strAddress;
        }

        public string LocalPart
        {
            get { return (strAddress.LastIndexOf('@') < 0) ? strAddress : strAddress.Substring(0, strAddress.LastIndexOf('@')); }
        }

        public string DomainPart
        {
            get { return (strAddress.LastIndexOf('@') < 0) ? "" : strAddress.Substring(strAddress.LastIndexOf('@') + 1); }
        }

        public override string ToString()
        {
            return strAddress;
        }
    }

    public enum DsnType
    {
        Failure
    }

    /// <summary>
    /// One envelope recipient; a removed one keeps the DSN type and response it was removed with.
    /// </summary>
    public class EnvelopeRecipient
    {
        public EnvelopeRecipient(RoutingAddress oAddress)
        {
            Address = oAddress;
        }

        public RoutingAddress Address { get; private set; }

        public DsnType? DsnType { get; internal set; }

        public SmtpResponse SmtpResponse { get; internal set; }
    }

    /// <summary>
    /// The recipients still on the item; those removed with a DSN are kept in Removed for the host
    /// to report.
    /// </summary>
    public class EnvelopeRecipientCollection : Collection<EnvelopeRecipient>
    {
        private readonly List<EnvelopeRecipient> arRemoved = new List<EnvelopeRecipient>();

        public IList<EnvelopeRecipient> Removed
        {
            get { return arRemoved; }
        }

        public bool Remove(EnvelopeRecipient oRecipient, DsnType eDsnType, SmtpResponse oResponse)
        {
            oRecipient.DsnType = eDsnType;
            oRecipient.SmtpResponse = oResponse;
            arRemoved.Add(oRecipient);
            return Remove(oRecipient);
        }
    }

    /// <summary>
    /// A message in the transport, made as the pickup directory would: the envelope sender is the
    /// From address, the recipients are the To and Cc addresses.
    /// </summary>
    public class MailItem
    {
        private readonly EnvelopeRecipientCollection oRecipients = new EnvelopeRecipientCollection();

        public MailItem(EmailMessage oMessage)
        {
            Message = oMessage;
            FromAddress = new RoutingAddress(oMessage.From.Email);
            foreach (string strName in new string[] { "To", "Cc" })
            {
                Header oHeader = oMessage.MimeDocument.RootPart.Headers.FindFirst(strName);
                if (oHeader != null)
                {
                    foreach (MimeRecipient oRecipient in oHeader)
                    {
                        oRecipients.Add(new EnvelopeRecipient(new RoutingAddress(oRecipient.Email)));
                    }
                }
            }
        }

        public EmailMessage Message { get; private set; }

        public RoutingAddress FromAddress { get; private set; }

        public EnvelopeRecipientCollection Recipients
        {
            get { return oRecipients; }
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    /// <summary>
    /// An SMTP reply: status code, enhanced status code and text, written out in that order.
    /// </summary>
    public class SmtpResponse
    {
        private readonly string strResponse;

        public SmtpResponse(string strStatusCode, string strEnhancedStatusCode, string strStatusText)
        {
            strResponse = string.Join(" ", Array.FindAll(new string[] { strStatusCode, strEnhancedStatusCode, strStatusText }, s => !string.IsNullOrEmpty(s)));
        }

        public override string ToString()
        {
            return strResponse;
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Email
{
    /// <summary>
    /// A message and the header fields the agent reads from it.
    /// </summary>
    public class EmailMessage
    {
        private readonly MimeDocument oMimeDocument;

        public EmailMessage(string strText)
        {
            oMimeDocument = new MimeDocument(strText);
        }

        public MimeDocument MimeDocument
        {
            get { return oMimeDocument; }
        }

        /// <summary>
        /// False for a delivery or read report (Content-Type multipart/report).
        /// </summary>
        public bool IsInterpersonalMessage
        {
            get
            {
                Header oContentType = oMimeDocument.RootPart.Headers.FindFirst("Content-Type");
                return (oContentType == null) || !oContentType.Value.StartsWith("multipart/report", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The From header's address, or null without one.
        /// </summary>
        public MimeRecipient From
        {
            get
            {
                Header oFrom = oMimeDocument.RootPart.Headers.FindFirst("From");
                if (oFrom != null)
                {
                    foreach (MimeRecipient oRecipient in oFrom)
                    {
                        return oRecipient;
                    }
                }
                return null;
            }
        }

        public string Subject
        {
            get
            {
                Header oSubject = oMimeDocument.RootPart.Headers.FindFirst("Subject");
                return (oSubject == null) ? "" : oSubject.Value;
            }
            set
            {
                Header oSubject = oMimeDocument.RootPart.Headers.FindFirst("Subject");
                if (oSubject == null)
                {
                    oMimeDocument.RootPart.Headers.AppendChild(new Header("Subject", value));
                }
                else
                {
                    oSubject.Value = value;
                }
            }
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);
    }

    public delegate void CategorizedMessageEventHandler(CategorizedMessageEventSource source, QueuedMessageEventArgs e);

    /// <summary>
    /// The source of a categorized-message event; the agent calls none of its members.
    /// </summary>
    public class CategorizedMessageEventSource
    {
    }

    public class QueuedMessageEventArgs
    {
        internal QueuedMessageEventArgs(MailItem oMailItem)
        {
            MailItem = oMailItem;
        }

        public MailItem MailItem { get; private set; }
    }

    public abstract class RoutingAgent
    {
        public event CategorizedMessageEventHandler OnCategorizedMessage;

        /// <summary>
        /// The host's call once a mail item is categorized: hands it to the agent's handlers.
        /// </summary>
        public void RaiseCategorizedMessage(MailItem oMailItem)
        {
            if (OnCategorizedMessage != null)
            {
                OnCategorizedMessage(new CategorizedMessageEventSource(), new QueuedMessageEventArgs(oMailItem));
            }
        }
    }
}

/*
 * Drives the routing agent the way the host would: each test builds message text, wraps it in a
 * MailItem whose envelope recipients come from To and Cc, creates the agent through its factory on
 * a server accepting only corp.test, and raises the categorized-message event once. The static
 * constructor points DIRECTORY_LDIF at directory.ldif next to the test binary, and every directory
 * or address-book lookup rereads that file. The assertions then read back the Sender header, the
 * Subject, the remaining recipients and those removed with a DSN.
 */
using System;
using System.IO;

using ChooseFromOWA2007RoutingAgent;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Xunit;

/// <summary>
/// Runs the agent as the host joins it: the factory on the server stand-in, a mail item made from
/// a message, the categorized-message event raised once; the directory is the example's.
/// </summary>
public class AgentTests
{
    private const string FixedPathSupport = "a1b2c3d4-0001-4000-8000-000000000001";
    private const string FixedPathAtCorp = "a1b2c3d4-0003-4000-8000-000000000003";

    /// <summary>
    /// This runs before the class is first used, so the variable is set before any Run call reaches
    /// LdifRecord.Load; without it, File.ReadAllLines would receive a null path.
    /// </summary>
    static AgentTests()
    {
        Environment.SetEnvironmentVariable("DIRECTORY_LDIF", Path.Combine(AppContext.BaseDirectory, "directory.ldif"));
    }

    private static string Message(string strFrom, string strTo, string strClassification)
    {
        // Lines end in a bare "\n", so MimeDocument writes the text back with "\n" and
        // AssertUnchanged can compare it exactly. A null classification leaves that header out.
        // The empty line before "Body" ends the header section.
        return "From: " + strFrom + "\nSender: outbox@corp.test\nTo: " + strTo + "\nSubject: Hi\n"
            + (strClassification == null ? "" : "X-MS-Exchange-Organization-Classification: " + strClassification + "\n") + "\nBody\n";
    }

    private static MailItem Run(string strText)
    {
        MailItem oMailItem = new MailItem(new EmailMessage(strText));
        new ChooseFromOWA2007RoutingAgentFactory().CreateAgent(new SmtpServer(new[] { "corp.test" })).RaiseCategorizedMessage(oMailItem);
        return oMailItem;
    }

    private static Header Sender(MailItem oMailItem)
    {
        return oMailItem.Message.MimeDocument.RootPart.Headers.FindFirst("Sender");
    }

    private static void AssertUnchanged(string strText, MailItem oMailItem, int iRecipients)
    {
        // The whole text is compared, so any added, removed or rewritten header fails the test,
        // including a Subject tag or a Sender change.
        Assert.Equal(strText, oMailItem.Message.MimeDocument.ToString());
        Assert.Equal(iRecipients, oMailItem.Recipients.Count);
    }

    [Fact]
    public void GrantThroughSendAsAnyoneGroupWithClassificationAtFixedPath()
    {
        MailItem oMailItem = Run(Message("Ann Admin <ann@corp.test>", "x@example.org, y@example.net", FixedPathSupport));

        Assert.Equal("Corp Support <support@corp.test>", Sender(oMailItem).Value);
        Assert.Equal("[ChooseFromOWA2007 DEMO] Hi", oMailItem.Message.Subject);
        Assert.Equal(2, oMailItem.Recipients.Count);
    }

    [Fact]
    public void ProxyInRequestedDomainWithClassificationFoundByGlobalCatalogSearch()
    {
        MailItem oMailItem = Run(Message("Carl Miller <carl@corp.test>", "x@example.org", "6F3C2A10-8D4E-4B7A-9C21-5E0F7D8A9B3C"));

        Assert.Equal("Carl Miller <carl.m@partner.test>", Sender(oMailItem).Value);
    }

    [Fact]
    public void RefusalRemovesFirstRecipientWith571()
    {
        string strText = Message("Dave Doe <dave@corp.test>", "x@example.org, y@example.net", FixedPathSupport);
        MailItem oMailItem = Run(strText);

        // Assert.Single also fails when more than one recipient was removed, and it returns the
        // one removed recipient.
        EnvelopeRecipient oRemoved = Assert.Single(oMailItem.Recipients.Removed);
        Assert.Equal("x@example.org", oRemoved.Address.ToString());
        Assert.Equal(DsnType.Failure, oRemoved.DsnType);
        Assert.StartsWith("571 ", oRemoved.SmtpResponse.ToString());
        Assert.Contains("<support@corp.test>", oRemoved.SmtpResponse.ToString());
        AssertUnchanged(strText, oMailItem, 1);
        Assert.Equal("y@example.net", oMailItem.Recipients[0].Address.ToString());
    }

    [Fact]
    public void OwnAddressGrantedThroughAddressBook()
    {
        MailItem oMailItem = Run(Message("Carl Miller <carl@corp.test>", "x@example.org", FixedPathSupport));

        Assert.Equal("Corp Support <support@corp.test>", Sender(oMailItem).Value);
    }

    [Fact]
    public void PassThroughWhenFirstRecipientIsInAcceptedDomain()
    {
        string strText = Message("Ann Admin <ann@corp.test>", "x@CORP.test, y@example.org", FixedPathSupport);

        AssertUnchanged(strText, Run(strText), 2);
    }

    [Fact]
    public void AtDomainTakesSendersLocalPart()
    {
        MailItem oMailItem = Run(Message("Ann Admin <ann@corp.test>", "x@example.org", FixedPathAtCorp));

        Assert.Equal("Ann Admin <ann@corp.test>", Sender(oMailItem).Value);
    }

    [Theory]
    [InlineData("a1b2c3d4-0004-4000-8000-000000000004")]
    [InlineData("a1b2c3d4-0005-4000-8000-000000000005")]
    [InlineData(null)]
    public void NoFromClassificationWithAddressLeavesMessageUnchanged(string strClassification)
    {
        string strText = Message("Ann Admin <ann@corp.test>", "x@example.org", strClassification);

        AssertUnchanged(strText, Run(strText), 1);
    }

    [Fact]
    public void MessageWithoutSenderGetsSubjectTagOnly()
    {
        // Drops the Sender line, so FindFirst("Sender") returns null both before and after the
        // agent runs.
        MailItem oMailItem = Run(Message("Ann Admin <ann@corp.test>", "x@example.org", FixedPathSupport).Replace("Sender: outbox@corp.test\n", ""));

        Assert.Null(Sender(oMailItem));
        Assert.Equal("[ChooseFromOWA2007 DEMO] Hi", oMailItem.Message.Subject);
    }

    [Fact]
    public void DeliveryReportIsLeftAlone()
    {
        // Inserting the Content-Type before Subject makes IsInterpersonalMessage false, while
        // every other line stays as Message built it.
        string strText = Message("Ann Admin <ann@corp.test>", "x@example.org", FixedPathSupport).Replace("Subject:", "Content-Type: multipart/report; report-type=delivery-status\nSubject:");

        AssertUnchanged(strText, Run(strText), 1);
    }

    [Theory]
    [InlineData("*@corp.test")]
    [InlineData("(@corp.test")]
    public void SenderWithLdapFilterCharactersMatchesNoOtherUser(string strFrom)
    {
        // With no name before "<", the address pattern gives an empty name and the bare address.
        // In a searcher filter, "*" is a wildcard and "(" delimits items, and the test expects the
        // first recipient to be removed.
        MailItem oMailItem = Run(Message("<" + strFrom + ">", "x@example.org", FixedPathSupport));

        Assert.Single(oMailItem.Recipients.Removed);
    }
}

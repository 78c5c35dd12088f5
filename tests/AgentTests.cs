using System;
using System.IO;

using ChooseFromOWA2007RoutingAgent;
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

    static AgentTests()
    {
        Environment.SetEnvironmentVariable("DIRECTORY_LDIF", Path.Combine(AppContext.BaseDirectory, "directory.ldif"));
    }

    private static MailItem Run(string strFrom, string strTo, string strClassification)
    {
        string strText = "From: " + strFrom + "\nSender: " + strFrom + "\nTo: " + strTo + "\nSubject: Hi\n"
            + (strClassification == null ? "" : "X-MS-Exchange-Organization-Classification: " + strClassification + "\n") + "\nBody\n";
        MailItem oMailItem = new MailItem(new EmailMessage(strText));
        new ChooseFromOWA2007RoutingAgentFactory().CreateAgent(new SmtpServer(new[] { "corp.test" })).RaiseCategorizedMessage(oMailItem);
        return oMailItem;
    }

    [Fact]
    public void GrantThroughSendAsAnyoneGroupWithClassificationAtFixedPath()
    {
        MailItem oMailItem = Run("Ann Admin <ann@corp.test>", "x@example.org, y@example.net", FixedPathSupport);

        Assert.Equal("Corp Support <support@corp.test>", oMailItem.Message.MimeDocument.RootPart.Headers.FindFirst("Sender").Value);
        Assert.Equal("[ChooseFromOWA2007 DEMO] Hi", oMailItem.Message.Subject);
        Assert.Equal(2, oMailItem.Recipients.Count);
    }
}

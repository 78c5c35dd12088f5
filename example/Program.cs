// The host's part, as the transport's pickup directory would play it: reads a message file, hands
// it once to the agent as a categorized message, and prints what the agent left.
using System;
using System.IO;
using System.Linq;

using ChooseFromOWA2007RoutingAgent;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: DIRECTORY_LDIF=<ldif> dotnet run --project example -- <message file> <accepted domain>...");
    return 2;
}

EmailMessage oMessage = new EmailMessage(File.ReadAllText(args[0]));
MailItem oMailItem = new MailItem(oMessage);
new ChooseFromOWA2007RoutingAgentFactory().CreateAgent(new SmtpServer(args.Skip(1))).RaiseCategorizedMessage(oMailItem);

Console.Write(oMessage.MimeDocument);
Console.WriteLine("----");
foreach (EnvelopeRecipient oRecipient in oMailItem.Recipients)
{
    Console.WriteLine("Recipient: " + oRecipient.Address);
}
foreach (EnvelopeRecipient oRecipient in oMailItem.Recipients.Removed)
{
    Console.WriteLine("Removed: " + oRecipient.Address + " (DSN " + oRecipient.DsnType + ") " + oRecipient.SmtpResponse);
}
return 0;

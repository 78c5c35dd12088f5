/*
 * Exchange calls CreateAgent to get a routing agent, and each call returns a new SRoutingAgent
 * bound to the SMTP server it is given.
 */
namespace ChooseFromOWA2007RoutingAgent
{
    public class ChooseFromOWA2007RoutingAgentFactory : Microsoft.Exchange.Data.Transport.Routing.RoutingAgentFactory
    {
        public override Microsoft.Exchange.Data.Transport.Routing.RoutingAgent CreateAgent(Microsoft.Exchange.Data.Transport.SmtpServer server)
        {
            return new SRoutingAgent(server);
        }
    }
}

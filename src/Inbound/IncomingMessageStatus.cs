/*
 * Status of an incoming message. The claim SQL writes the other statuses as numbers.
 */
namespace Melteria.Integration.Inbound;

public enum IncomingMessageStatus
{
    Pending = 0
}

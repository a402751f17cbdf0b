/*
 * A messenger payload that carries a connection status as a string, read through the inherited
 * Value property.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Privelor.Messages
{
    public class ConnectionStatusChangedMessage
        : ValueChangedMessage<string>
    {
        public ConnectionStatusChangedMessage(string status)
            : base(status)
        {
        }
    }
}

/*
 * Two message types for the toolkit messenger: one carries a new nickname string, and the other
 * carries a request whose value is always true.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Privelor.Messages
{
    public class ApelidoAlteradoMessage : ValueChangedMessage<string>
    {
        public ApelidoAlteradoMessage(string novoApelido) : base(novoApelido) { }
    }

    public class AtivarBluetoothMessage
            : ValueChangedMessage<bool>
    {
        public AtivarBluetoothMessage() : base(true) { }
    }
}

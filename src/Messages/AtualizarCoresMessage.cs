/*
 * A message with no payload, so sending it is the whole signal.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Privelor.Messages
{
    public class AtualizarCoresMessage
    {
        public AtualizarCoresMessage()
        {

        }
    }
}

/*
 * A messenger message whose Value is the id of a saved device.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Privelor.Messages
{
    public class DeviceSavedMessage : ValueChangedMessage<string>
    {
        public DeviceSavedMessage(string deviceId) : base(deviceId) { }
    }
}

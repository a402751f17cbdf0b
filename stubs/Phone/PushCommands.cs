// The phone's commands for push messages (stubs/Plugin.FirebasePushNotification).
static class PushCommands
{
    public static void Register()
    {
    }
}

/*
 * Tabs of the log screen, whose numeric values 0 to 2 follow the order of declaration.
 */
namespace Privelor.ViewModels
{
    public enum LogsTab
    {
        Timeline,//0
        Logs, //1
        Sintetico //2
    }
}

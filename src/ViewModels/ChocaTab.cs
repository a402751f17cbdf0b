/*
 * Tabs of the batch screen, whose numeric values 0 to 3 follow the order of declaration.
 */
namespace Privelor.ViewModels
{
    public enum ChocaTab
    {
        Inicial,//0
        Ovoscopia,//1
        Resultado,//2
        Grafico//3
    }
}

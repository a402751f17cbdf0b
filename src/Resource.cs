/*
 * Exposes the generated Android resource ids, such as Resource.Raw.alerta2, in this namespace.
 */
namespace Privelor;

public class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant
{
    public Resource()
    {
    }
}

/*
 * Android application class that the runtime creates and that builds the MAUI app through
 * MauiProgram.
 */
using Android.App;
using Android.Runtime;

namespace Privelor;

[Android.App.Application]
public class MainApplication : MauiApplication
{
    public MainApplication(IntPtr handle, JniHandleOwnership ownership)
        : base(handle, ownership)
    {
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}

// Stand-in for the SkiaSharp.Views.Maui.Controls package: its builder registration, which the
using Microsoft.Maui.Hosting;
// charts' renderer needs on a phone. Nothing is drawn here, so it registers nothing.
namespace SkiaSharp.Views.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
    }
}

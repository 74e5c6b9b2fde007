/*
 * Stands in for CommunityToolkit.Maui: the app builder hook. Popups here need no platform
 * handler, so there is nothing to register; the builder is handed back for chaining.
 */
namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder)
        {
            return builder;
        }
    }
}

/*
 * Resolves services from the running MAUI application's dependency container; GetService
 * returns null when the type isn't registered.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
namespace BrivaVo.ConnectHub3.Maui.Services
{
    public static class ServiceProvider
    {
        public static TService? GetService<TService>()
        {
            return Current.GetService<TService>();
        }

        public static IServiceProvider Current
        {
            get
            {
                return IPlatformApplication.Current!.Services;
            }
        }
    }
}

// Part of the Host, the stand-in for the WinUI head and WebView2 that starts the till on this machine.
namespace GarmeTo.POS.Host;

/// <summary>
/// Gives the web host the app's registrations. A singleton is forwarded to the MauiApp's own
/// instance, so both containers share it; scoped, transient and open-generic registrations are
/// copied, so circuit scopes build them with the circuit's NavigationManager and IJSRuntime.
/// A service type the web host already has (configuration, logging, environment) is left to it.
/// </summary>
public static class ServiceBridge
{
    public static IServiceCollection AddServicesOf(this IServiceCollection target, IServiceCollection source, IServiceProvider provider)
    {
        var present = target.Select(d => d.ServiceType).ToHashSet();
        foreach (var group in source.Where(d => !present.Contains(d.ServiceType))
                                    .GroupBy(d => (d.ServiceType, Key: d.IsKeyedService ? d.ServiceKey : null)))
        {
            var list = group.ToList();
            for (var i = 0; i < list.Count; i++)
            {
                var d = list[i];
                var index = i;
                var type = d.ServiceType;
                if (d.Lifetime != ServiceLifetime.Singleton || type.IsGenericTypeDefinition)
                    target.Add(d);
                else if (d.IsKeyedService)
                    target.Add(new ServiceDescriptor(type, d.ServiceKey,
                        (_, key) => provider.GetKeyedServices(type, key).ElementAt(index)!, ServiceLifetime.Singleton));
                else
                    target.Add(new ServiceDescriptor(type,
                        _ => list.Count == 1 ? provider.GetRequiredService(type) : provider.GetServices(type).ElementAt(index)!,
                        ServiceLifetime.Singleton));
            }
        }
        return target;
    }
}

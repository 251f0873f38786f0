namespace Welbetor.Utils;

/// <summary>
/// Gives code that is not built by the service provider access to its services.
/// </summary>
public class ServiceHelper(IServiceProvider serviceProvider)
{
    public static ServiceHelper? Default { get; set; }

    public T? GetService<T>()
    {
        return (T?)serviceProvider.GetService(typeof(T));
    }
}

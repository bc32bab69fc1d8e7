/*
 * Hands out services of type T, either the default one or one chosen by instance name.
 */
namespace Dravodor.VarastoStore.Model
{
    public interface IServiceFactory<T>
    {
        T GetDefaultService();
        T GetService(string instanceName);
    }
}

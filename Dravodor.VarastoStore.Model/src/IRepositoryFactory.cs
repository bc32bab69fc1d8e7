/*
 * Hands out repositories of type T, either the default one or one chosen by name.
 */
namespace Dravodor.VarastoStore.Model
{
    public interface IRepositoryFactory<T>
    {
        T GetDefaultRepository();
        T GetRepository(string name);
    }
}

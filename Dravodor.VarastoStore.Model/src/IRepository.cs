namespace Dravodor.VarastoStore.Model
{
    /// <summary>
    /// Marks a repository.
    /// </summary>
    public interface IRepository
    {
    }
}

namespace Dravodor.VarastoStore.Model
{
    /// <summary>
    /// Marks a service that the container registers by scanning (010 DomainModule).
    /// </summary>
    public interface IAutoServiceRegister
    {
    }
}

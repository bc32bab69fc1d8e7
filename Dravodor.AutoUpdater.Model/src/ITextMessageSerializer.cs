/*
 * Converts objects to text, and text back to a requested type.
 */
namespace Dravodor.AutoUpdater.Model
{
    public interface ITextMessageSerializer
    {
        string Serialize(object source);
        E Deserialize<E>(string text);
    }
}

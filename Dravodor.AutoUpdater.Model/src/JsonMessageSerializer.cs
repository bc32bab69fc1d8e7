using Newtonsoft.Json;

namespace Dravodor.AutoUpdater.Model
{
    /// <summary>
    /// Writes events as JSON text for the broker and reads them back.
    /// </summary>
    public class JsonMessageSerializer : ITextMessageSerializer
    {
        public string Serialize(object source)
        {
            return JsonConvert.SerializeObject(source);
        }

        public E Deserialize<E>(string text)
        {
            return JsonConvert.DeserializeObject<E>(text);
        }
    }
}

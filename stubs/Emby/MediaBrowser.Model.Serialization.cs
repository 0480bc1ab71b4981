// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
namespace MediaBrowser.Model.Serialization
{
    public interface IJsonSerializer
    {
        T DeserializeFromStream<T>(Stream stream);
        void SerializeToStream(object obj, Stream stream, JsonSerializerOptions options);
        T DeserializeFromString<T>(string text);
    }

    public class JsonSerializerOptions
    {
        public bool Indent { get; set; }
    }

    public interface IXmlSerializer { }
}

// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
namespace MediaBrowser.Model.IO
{
    public interface IFileSystem
    {
        bool FileExists(string path);
        Stream OpenRead(string path);
        Stream GetFileStream(string path, FileOpenMode mode, FileAccessMode access, FileShareMode share, bool isAsync);
    }

    public enum FileOpenMode
    {
        Open,
        Create,
        OpenOrCreate
    }

    public enum FileAccessMode
    {
        Read,
        Write,
        ReadWrite
    }

    public enum FileShareMode
    {
        None,
        Read,
        Write,
        ReadWrite
    }

    public class StreamHandler
    {
        public Stream Stream { get; set; }
        public long Length { get; set; }
        public long TotalLength { get; set; }
    }
}

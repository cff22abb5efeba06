using System.IO;

namespace Smule.Tool
{
    /// <summary>
    /// A named stream that TagLib reads and writes in place of a file.
    /// </summary>
    public class SimpleFile
    {
        public SimpleFile(string name, Stream stream)
        {
            Name = name;
            Stream = stream;
        }

        public string Name { get; }
        public Stream Stream { get; }
    }

    /// <summary>
    /// TagLib picks the format by the name's extension. Closing leaves the stream open, so its bytes
    /// can be read after the tags are saved.
    /// </summary>
    public class SimpleFileAbstraction : TagLib.File.IFileAbstraction
    {
        readonly SimpleFile file;

        public SimpleFileAbstraction(SimpleFile file)
        {
            this.file = file;
        }

        public string Name => file.Name;

        public Stream ReadStream => file.Stream;

        public Stream WriteStream => file.Stream;

        public void CloseStream(Stream stream)
        {
            stream.Flush();
        }
    }
}

using System.IO;
namespace Lightning.WPF.Models
{
    //Class intent - Provide data items that would be useful for blob uploads.
    public class CompressedFileMetadata
    {
        /// <summary>
        /// Only code in this assembly can set these; other code only reads them.
        /// </summary>
        public string SourcePath { get; internal set; }
        public string CompressedFilePath { get; internal set; }

        //From the FileXferConfig - FileTypeExtentions.
        // It's the compression filter based on the file extention
        public List<string> ExtensionFilterUsed { get; internal set; }
        /// <summary>
        /// Derived on each read; for example "C:/out/job.zip" gives "job.zip". It is null when
        /// CompressedFilePath is null.
        /// </summary>
        public string CompressedFileName { get => Path.GetFileName(CompressedFilePath); }
    }
}

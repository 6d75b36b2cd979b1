/*
 * Contract for compressing given directories and files into a target base path, with an extension
 * filter and a list of names for partial inclusion, returning compressed-file metadata.
 */
using Lightning.WPF.Models;
using System.Collections.Generic;

namespace Lightning.WPF.Interfaces;

public interface ICompressionService
{
    List<CompressedFileMetadata> CreateCompressedFilesForDirectoriesAndFiles
    (
        string compressedFileTargetBasePath,
        IEnumerable<string> directoriesToCompress,
        IEnumerable<string> filesToCompress,
        string[] extFilter,
        List<string> targetNamesToIncludeIfPartial
    );
}

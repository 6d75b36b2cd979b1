/*
 * Contract for asynchronously compressing a fabrication database and its dictionary file into a
 * temporary subfolder, given file names for partial upload, reporting progress as an integer
 * through an awaited callback and returning compressed-file metadata.
 */
using Lightning.WPF.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lightning.WPF.Interfaces;

public interface IFabricationConfigurationCompressionService
{
    Task<List<CompressedFileMetadata>> CreateCompressedFilesForFabricationDatabaseAsync
    (
        string fabricationDatabasePath,
        string dictionAryFilePath,
        string tempTargetSubFolderName,
        List<string> fileNamesForPartialUpload,
        Func<int, Task> percentCompleteChangedCallback
    );
}

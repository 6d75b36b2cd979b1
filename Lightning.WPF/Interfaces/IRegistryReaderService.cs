/*
 * Contract for reading fabrication folders from the registry, returned as an IEnumerable.
 */
using Lightning.WPF.Models;
using System.Collections.Generic;

namespace Lightning.WPF.Interfaces;

public interface IRegistryReaderService
{
    IEnumerable<FabricationFolder> GetFabricationRegistryFolders();
}

/*
 * Contract for getting the fabrication folders listed in the registry as a list.
 */
using Lightning.WPF.Models;
using System.Collections.Generic;

namespace Lightning.WPF.Interfaces;

public interface IFabricationRegistryFoldersService
{
    List<FabricationFolder> GetFabricationRegistryFolders();
}

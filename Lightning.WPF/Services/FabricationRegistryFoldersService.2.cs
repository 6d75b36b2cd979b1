/*
 * Reads the fabrication folders from the registry reader service and returns them as a List,
 * logging start and finish. If the reader throws, the error is logged and null is returned instead
 * of a list.
 */
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;

namespace Lightning.WPF.Services;

public class FabricationRegistryFoldersService : IFabricationRegistryFoldersService
{
    private readonly IRegistryReaderService registryReaderService;
    private readonly ILogger logger;

    public FabricationRegistryFoldersService(
        IRegistryReaderService registryReaderService,
        ILogger logger)
    {
        this.registryReaderService = registryReaderService;
        this.logger = logger;
    }

    public List<FabricationFolder> GetFabricationRegistryFolders()
    {
        logger.LogInformation("Started FabricationRegistryFoldersService.GetFabricationRegistryFolders");
        // Stays null when the reader throws, so callers must handle null as well as an empty list.
        List<FabricationFolder> resultList = null;
        try
        {
            resultList = this.registryReaderService.GetFabricationRegistryFolders().ToList();
        }
        catch (Exception ex)
        {
            logger.LogError($"Caught exception {nameof(FabricationRegistryFoldersService)}.{nameof(GetFabricationRegistryFolders)} {ex.Message}{Environment.NewLine}{ex.StackTrace}");
        }
        logger.LogInformation("Finished FabricationRegistryFoldersService.GetFabricationRegistryFolders (before return)");
        return resultList;
    }
}

/*
 * Returns the fabrication folders that the registry reader service reads from the registry,
 * materialized into a list. Any exception from the reader is logged, and the method then returns
 * null. Callers must therefore handle null separately from an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;

using Microsoft.Extensions.Logging;

namespace Lightning.WPF.Services
{
    public class FabricationRegistryFoldersService : IFabricationRegistryFoldersService
    {
        private readonly IRegistryReaderService registryReaderService;
        private readonly ILogger logger;

        public FabricationRegistryFoldersService(IRegistryReaderService registryReaderService, ILogger logger)
        {
            this.registryReaderService = registryReaderService;
            this.logger = logger;
        }

        public List<FabricationFolder> GetFabricationRegistryFolders()
        {
            logger.LogInformation("Started {className}.{methodName}", nameof(FabricationRegistryFoldersService), nameof(GetFabricationRegistryFolders));

            List<FabricationFolder> fabricationFolders = null;

            try
            {
                // ToList enumerates the reader's result inside the try, so errors raised during
                // enumeration are caught here as well.
                fabricationFolders = registryReaderService.GetFabricationRegistryFolders().ToList();
            }
            catch (Exception exc)
            {
                logger.LogError("Caught exception {className}.{methodName} {message}{newLine}{stackTrace}", nameof(FabricationRegistryFoldersService), nameof(GetFabricationRegistryFolders), exc.Message, Environment.NewLine, exc.StackTrace);
            }

            logger.LogInformation("Finished {className}.{methodName} (before return)", nameof(FabricationRegistryFoldersService), nameof(GetFabricationRegistryFolders));
            return fabricationFolders;
        }
    }
}

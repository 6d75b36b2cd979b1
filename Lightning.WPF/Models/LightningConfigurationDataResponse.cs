/*
 * Pairs a company identifier with the configuration data returned for it.
 */
namespace Lightning.WPF.Models;
public class LightningConfigurationDataResponse
{
    public string CompanyId { get; set; }
    public LightningConfigurationData LightningConfigurationData { get; set; }
}

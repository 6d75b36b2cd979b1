/*
 * Holds the service address and a debug flag, and derives the API address from that service
 * address.
 */
using System.Diagnostics;

namespace Lightning.WPF.Models;
public class LightningConfigurationData
{
    public string ServiceUrl { get; set; }
    public string LightningApiUrl 
    { 
        get
        {
            var url = ServiceUrl;

            if(Debugger.IsAttached is true)
            {
                return url.Replace("https", "http");
            }

            return url + "/lightning";
        }
    }

    public bool DebugMode { get; set; }
}

/*
 * Contract for hash-info types to report the file name they describe.
 */
namespace Lightning.WPF.Models
{
    public interface IHashInfo
    {
        string GetFileName();
    }
}

/*
 * Contract mapping a fabrication year string to an integer locale id.
 */
namespace Lightning.WPF.Interfaces
{
    public interface ILocaleIdService
    {
        int Get(string fabricationYear);
    }
}

/*
 * Six related map paths, each starting as an empty string rather than null until assigned, so
 * reading an unset path never yields null.
 */
namespace Lightning.WPF.Models;

public class MapPaths
{
    public string DatabasePath { get; set; } = string.Empty;
    public string ItemsPath { get; set; } = string.Empty;
    public string ImagesPath { get; set; } = string.Empty;
    public string ProfilesPath { get; set; } = string.Empty;
    public string CommonPath { get; set; } = string.Empty;
    public string MainPath { get; set; } = string.Empty;
}

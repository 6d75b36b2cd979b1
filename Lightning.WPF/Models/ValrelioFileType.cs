/*
 * Four file kinds, numbered implicitly from zero in declaration order.
 */
namespace Lightning.WPF.Models;

public enum ValrelioFileType
{
    ItemCollection,
    Attachment,
    FabricationConfiguration,
    Diagnostic
}

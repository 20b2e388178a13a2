// Stand-in for the modding library (Jotunn): extension methods.
namespace Jotunn.Extensions
{
    // None of the library's extension methods are used; this type only keeps the namespace that the
    // project imports.
    public static partial class ConfigExtensions {}
}

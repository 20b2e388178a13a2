// Stand-in for the modding library (Jotunn): GUI helpers.
namespace Jotunn.GUI
{
    // Nothing of Jotunn.GUI is used; this type only keeps the namespace that the project imports.
    public static partial class GuiPlaceholder {}
}

// Stand-in for the Visual Studio 2008 interop's __BuildSystemKinds; the served interop names it
// _BuildSystemKindFlags.
namespace Microsoft.VisualStudio.Shell.Interop
{
  public enum __BuildSystemKinds
  {
    BSK_MSBUILD = 1
  }
}

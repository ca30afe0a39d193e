// Stand-in for an MSBuild host object class that a Visual Studio install registers (a COM class
// there); FileUtils.GetLocalInstance creates it in process from its Guid. It records what it is told.
using System.Runtime.InteropServices;
using Microsoft.Build.Framework;
using Microsoft.VisualStudio.Shell.Interop;

namespace Stubs
{
  [Guid("5F0E3D2C-8B1A-4C7E-9D6F-2A4B6C8E0F13")]
  public class HostObject : IVsMSBuildHostObject, ITaskHost
  {
    public int Init(IVsHierarchy pHier, Microsoft.VisualStudio.OLE.Interop.IServiceProvider pSP)
    {
      Shell.Tell("host object: Init " + ComObject.TagOf(pHier));
      return 0;
    }

    public int BeginBuild()
    {
      Shell.Tell("host object: BeginBuild");
      return 0;
    }

    public int EndBuild()
    {
      Shell.Tell("host object: EndBuild");
      return 0;
    }

    public int Close()
    {
      Shell.Tell("host object: Close");
      return 0;
    }
  }
}

using System.Collections.Specialized;
using BranoMex.Oxygene.Project;
using Microsoft.VisualStudio.Shell.Interop;
using MSBuildEngine = Microsoft.Build.BuildEngine;

namespace BranoMex.Oxygene.VisualStudio.Build
{
  /// <summary>What OxygeneForVisualStudio offers beside IVsBuildableProjectCfg.</summary>
  public interface IVSOxygeneCompiler
  {
    void Initialize(OxygeneConfiguration configuration, IOxygeneProject project, IVsHierarchy hierarchy);
    void Release();
    void LoadHostObjects(string projectTypeGuids, Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider);
    void CloseHostObjects();
    void GetAvailableItemNames(string fileName, StringCollection items);
    void CompileProject(string fileName, string referenceXml);
    bool IsDebugLaunchDisabled(string filePath);
    void StopBuild(bool done);
  }

  /// <summary>What a build asks of its host around the compile: attach host objects to tasks, then begin and end them.</summary>
  public interface BuildOptions
  {
    void PrepareProject(MSBuildEngine.Project project);
    void BeginBuild();
    void EndBuild();
  }

  internal static class NativeMethods
  {
    public const int S_OK = 0;
  }
}

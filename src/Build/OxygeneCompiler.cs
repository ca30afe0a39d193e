using System;
using System.IO;
using BranoMex.Oxygene.Project;
using MSBuildEngine = Microsoft.Build.BuildEngine;

namespace BranoMex.Oxygene.VisualStudio.Build
{
  public static class OxygeneCompiler
  {
    /// <summary>
    /// True when the output file (OutputPath, AssemblyName, and .dll or .exe by OutputType, for the
    /// active configuration) exists and is no older than the project file and every Compile item.
    /// </summary>
    public static bool IsProjectUpToDate(IOxygeneProject project)
    {
      OxygeneProject lProject = (OxygeneProject)project;
      MSBuildEngine.Project lEvaluated = lProject.Evaluate();
      string lExtension = string.Equals(lEvaluated.GetEvaluatedProperty("OutputType"), "Library", StringComparison.OrdinalIgnoreCase) ? ".dll" : ".exe";
      string lOutput = lProject.FullPath(lEvaluated.GetEvaluatedProperty("OutputPath") + lEvaluated.GetEvaluatedProperty("AssemblyName") + lExtension);
      if (!File.Exists(lOutput))
        return false;
      DateTime lBuilt = File.GetLastWriteTimeUtc(lOutput);
      if (File.GetLastWriteTimeUtc(project.ProjectFileName) > lBuilt)
        return false;
      foreach (string lFile in lProject.ItemFiles(lEvaluated, "Compile"))
        if (File.GetLastWriteTimeUtc(lFile) > lBuilt)
          return false;
      return true;
    }
  }
}

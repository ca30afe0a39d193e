using System;
using System.IO;
using System.Threading;
using BranoMex.Oxygene.Project;
using BranoMex.Oxygene.VisualStudio.MSBuild;
using Microsoft.VisualStudio.Shell.Interop;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Plays the host: writes a project into a new folder and loads it as the shell does.</summary>
static class Host
{
  static Host()
  {
    Shell.Start(AppDomain.CurrentDomain.BaseDirectory, 2);
  }

  public static string NewFolder()
  {
    string lFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(lFolder);
    return lFolder;
  }

  /// <summary>Loads a project file holding body (with the stand-in Warning and Error tasks) under a configuration.</summary>
  public static OxygeneConfiguration Load(string body, string folder = null)
  {
    string lFile = Path.Combine(folder ?? NewFolder(), "Test.oxygene");
    string lStubs = typeof(Shell).Assembly.Location;
    File.WriteAllText(lFile, "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">" +
      "<UsingTask TaskName=\"Stubs.Warning\" AssemblyFile=\"" + lStubs + "\" /><UsingTask TaskName=\"Stubs.Error\" AssemblyFile=\"" + lStubs + "\" />" +
      body + "</Project>");
    lock (Shell.Told)
      Shell.Told.Clear();
    return new OxygeneConfiguration(new OxygeneProject(lFile), Shell.OpenProject(lFile, Guid.NewGuid(), 1), "Debug");
  }

  public static OxygeneForVisualStudio Buildable(OxygeneConfiguration configuration)
  {
    IVsBuildableProjectCfg lBuildable;
    configuration.get_BuildableProjectCfg(out lBuildable);
    return (OxygeneForVisualStudio)lBuildable;
  }

  public static void WaitFor(Func<bool> condition)
  {
    for (int i = 0; i < 600 && !condition(); i++)
      Thread.Sleep(50);
  }
}

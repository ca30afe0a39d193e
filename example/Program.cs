// Plays Visual Studio's part: starts the stand-in shell, loads the project it is given through the
// package's own classes, and drives them, one command per job. It prints what they computed.
using System;
using System.Collections.Specialized;
using System.Text;
using System.Threading;
using BranoMex.Oxygene.Project;
using BranoMex.Oxygene.VisualStudio.MSBuild;
using BranoMex.Oxygene.VisualStudio.Utilities;
using Microsoft.VisualStudio.Shell.Interop;
using Stubs;

/// <summary>
/// Each run carries out the single command named in args[0] on the project file in args[1], prints
/// the results, and exits with 0, or with 1 after printing an error.
/// </summary>
static class Program
{
  static int Main(string[] args)
  {
    try
    {
      // The shell is started before anything else, because every later step opens projects, panes
      // or services through it.
      Shell.Start(AppDomain.CurrentDomain.BaseDirectory, 2);
      // The constructor reads the file and registers its ProjectInfo under the full path, which is
      // where the handler command's code model comes from.
      OxygeneProject lProject = new OxygeneProject(args[1]);
      IVsHierarchy lHierarchy = Shell.OpenProject(lProject.ProjectFileName, Guid.NewGuid(), (uint)_BuildSystemKindFlags.BSK_MSBUILD);
      IVsBuildableProjectCfg lBuildable;
      // args[2] is the configuration name only for build and compile; for the other commands it is
      // null. The configuration creates and initializes the buildable object, and
      // get_BuildableProjectCfg hands it back.
      new OxygeneConfiguration(lProject, lHierarchy, args[0] == "build" || args[0] == "compile" ? args[2] : null).get_BuildableProjectCfg(out lBuildable);
      // The cast holds because OxygeneConfiguration's buildable configuration is an
      // OxygeneForVisualStudio.
      OxygeneForVisualStudio lCompiler = (OxygeneForVisualStudio)lBuildable;
      switch (args[0])
      {
        // args[3] is optional: "clean", "uptodate", "stop" or "rebuild"; any other value, or none,
        // makes a plain build.
        case "build": Build(lCompiler, args.Length > 3 ? args[3] : "build"); break;
        case "compile":
          // args[4] is registered with the shell before LoadHostObjects is called with the project
          // type GUIDs in args[3]. The host objects are closed after the compile, and the shell's
          // "host object:" lines are printed.
          Shell.RegisterHostObject(args[3], args[4]);
          lCompiler.LoadHostObjects(args[3], null);
          string lXml = BuildHelper.GetProjectReferenceXml(lProject);
          Console.WriteLine(lXml);
          lCompiler.CompileProject(lProject.ProjectFileName, lXml);
          lCompiler.CloseHostObjects();
          Print("host object:");
          break;
        case "items":
          StringCollection lItems = new StringCollection();
          lCompiler.GetAvailableItemNames(lProject.ProjectFileName, lItems);
          foreach (string lItem in lItems)
            Console.WriteLine(lItem);
          break;
        case "debuglaunch": Console.WriteLine(lCompiler.IsDebugLaunchDisabled(lProject.ProjectFileName) ? "true" : "false"); break;
        case "handler": Handler(lHierarchy, args[2], args[3], args[4], args[5], args[6]); break;
        default: throw new ArgumentException("Unknown command " + args[0]);
      }
      // Reached only when the command succeeds; an exception skips the release.
      lCompiler.Release();
      return 0;
    }
    catch (Exception e)
    {
      // Any IndexOutOfRangeException, even one thrown inside the package, is reported as missing
      // arguments.
      Console.WriteLine("error: " + (e is IndexOutOfRangeException ? "missing arguments; see README.md" : e.Message));
      return 1;
    }
  }

  static void Build(IVsBuildableProjectCfg buildable, string how)
  {
    StringBuilder lPane = new StringBuilder();
    IVsOutputWindowPane lOutput = Shell.CreatePane(lPane);
    uint lCookie;
    buildable.AdviseBuildStatusCallback(Shell.CreateCallback("", false), out lCookie);
    // One-element arrays hold the two values that QueryStartClean returns.
    int[] lSupported = new int[1], lReady = new int[1];
    switch (how)
    {
      case "clean":
        buildable.QueryStartClean(0, lSupported, lReady);
        Console.WriteLine("clean supported: " + lSupported[0]);
        buildable.StartClean(lOutput, 0);
        break;
      case "uptodate": buildable.StartUpToDateCheck(lOutput, 0); break;
      case "stop":
        buildable.StartBuild(lOutput, 0);
        buildable.Stop(1);
        break;
      // Passes 1u for "rebuild" and 0u otherwise.
      default: buildable.StartBuild(lOutput, how == "rebuild" ? 1u : 0u); break;
    }
    // Polls every 50 ms, with no time limit, until the shell has been told a line that starts with
    // "BuildEnd".
    while (!Shell.WasTold(l => l.StartsWith("BuildEnd")))
      Thread.Sleep(50);
    string lText;
    lock (lPane)
      lText = lPane.ToString().TrimEnd('\n');
    if (lText != "")
      Console.WriteLine(lText);
    Print("task:");
    Print("BuildEnd");
  }

  /// <summary>
  /// Runs the event-binding calls in order, with the same file as document and code-behind and the
  /// member as both object and member name: name a handler, check it, create it if missing, list
  /// compatible handlers, then show it.
  /// </summary>
  static void Handler(IVsHierarchy hierarchy, string file, string className, string objectType, string eventName, string member)
  {
    CodeBehindEventBinding lBinding = new CodeBehindEventBinding();
    lBinding.Initialize(null, hierarchy);
    string lHandler;
    bool lExists;
    string[] lCompatible;
    lBinding.CreateUniqueEventHandlerName(file, member, file, className, member, eventName, out lHandler);
    lBinding.IsExistingEventHandler(file, member, file, className, objectType, eventName, lHandler, out lExists);
    Console.WriteLine("CreateUniqueEventHandlerName: {0}\nIsExistingEventHandler: {1}", lHandler, lExists);
    // The second existence check shows whether CreateEventHandler added the handler.
    if (!lExists)
    {
      lBinding.CreateEventHandler(file, member, file, className, objectType, eventName, lHandler);
      lBinding.IsExistingEventHandler(file, member, file, className, objectType, eventName, lHandler, out lExists);
      Console.WriteLine("CreateEventHandler, then IsExistingEventHandler: " + lExists);
    }
    lBinding.GetCompatibleEventHandlers(file, member, file, className, objectType, eventName, out lCompatible);
    Console.WriteLine("GetCompatibleEventHandlers: " + string.Join(", ", lCompatible));
    lBinding.ShowEventHandler(file, member, file, className, objectType, eventName, lHandler);
    Print("navigate:");
    lBinding.Close();
  }

  /// <summary>
  /// Prints, in order, every line the shell was told that starts with the prefix.
  /// </summary>
  static void Print(string prefix)
  {
    foreach (string lLine in Shell.Told)
      if (lLine.StartsWith(prefix))
        Console.WriteLine(lLine);
  }
}

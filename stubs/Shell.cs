// Stand-in for Visual Studio's shell, which can't run here: the services, windows, projects and
// registry hive that the package's code asks for, made from their input. It records what it is
// told in Told, for the example to print and the tests to assert on.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.Win32;

namespace Stubs
{
  public static class Shell
  {
    public const string Hive = @"Software\Microsoft\VisualStudio\9.0";
    public static readonly List<string> Told = new List<string>();
    private static readonly Dictionary<Guid, IVsHierarchy> fProjects = new Dictionary<Guid, IVsHierarchy>();
    private static readonly List<IVsTaskProvider> fTaskProviders = new List<IVsTaskProvider>();

    public static void Tell(string what)
    {
      lock (Told)
        Told.Add(what);
    }

    public static bool WasTold(Predicate<string> match)
    {
      lock (Told)
        return Told.Exists(match);
    }

    /// <summary>
    /// Registers the shell's services, and writes the hive an install holds: its InstallDir, and
    /// the user's MSBuild output verbosity under General.
    /// </summary>
    public static void Start(string installDir, int msbuildVerbosity)
    {
      Package.Services[typeof(IVsSolution)] = ComObject.Create(null, new Dictionary<string, Member> {
        { "GetProjectOfGuid", a => { IVsHierarchy h; fProjects.TryGetValue((Guid)a[0], out h); a[1] = h; return h != null ? VSConstants.S_OK : VSConstants.E_FAIL; } } },
        typeof(IVsSolution));
      Package.Services[typeof(SVsTaskList)] = ComObject.Create(null, new Dictionary<string, Member> {
        { "RegisterTaskProvider", a => { fTaskProviders.Add((IVsTaskProvider)a[0]); a[1] = (uint)fTaskProviders.Count; return 0; } },
        { "RefreshTasks", a => ReadTasks(fTaskProviders[(int)(uint)a[0] - 1]) },
        { "UnregisterTaskProvider", a => { Tell("UnregisterTaskProvider " + a[0]); return 0; } } },
        typeof(IVsTaskList));
      Package.Services[typeof(SVsTextManager)] = ComObject.Create(null, new Dictionary<string, Member> {
        { "NavigateToLineAndColumn", a => { Tell(string.Format("navigate: {0} line {1} column {2}", ComObject.TagOf(a[0]), a[2], a[3])); return 0; } } },
        typeof(IVsTextManager));
      Package.Services[typeof(SVsUIShellOpenDocument)] = ComObject.Create(null, new Dictionary<string, Member> {
        { "OpenDocumentViaProject", a => { a[5] = Frame((string)a[0]); return 0; } } },
        typeof(IVsUIShellOpenDocument));
      using (RegistryKey lKey = Registry.LocalMachine.CreateSubKey(Hive))
        lKey.SetValue("InstallDir", installDir);
      using (RegistryKey lKey = Registry.CurrentUser.CreateSubKey(Hive + @"\General"))
        lKey.SetValue("MSBuildLoggerVerbosity", msbuildVerbosity);
    }

    /// <summary>
    /// Loads a project into the solution. Its hierarchy answers VSHPROPID_ExtObject with an
    /// EnvDTE.Project whose FullName is the file, and IVsProjectBuildSystem with the kind given.
    /// </summary>
    public static IVsHierarchy OpenProject(string fileName, Guid guid, uint buildSystemKind)
    {
      object lProject = ComObject.Create(fileName, new Dictionary<string, Member> { { "get_FullName", a => fileName } }, typeof(EnvDTE.Project));
      IVsHierarchy lHierarchy = (IVsHierarchy)ComObject.Create(fileName, new Dictionary<string, Member> {
        { "GetProperty", a => { a[2] = (int)a[1] == (int)__VSHPROPID.VSHPROPID_ExtObject ? lProject : null; return 0; } },
        { "GetBuildSystemKind", a => { a[0] = buildSystemKind; return 0; } } },
        typeof(IVsHierarchy), typeof(IVsProjectBuildSystem));
      fProjects[guid] = lHierarchy;
      return lHierarchy;
    }

    /// <summary>Registers HostObject for each project type and the "Target;Task" key, as an install holding it does.</summary>
    public static void RegisterHostObject(string projectTypeGuids, string key)
    {
      foreach (string lType in projectTypeGuids.Split(';'))
        using (RegistryKey lKey = Registry.LocalMachine.CreateSubKey(string.Format(@"{0}\Projects\{1}\MSBuildHostObjects\{2}", Hive, lType, key)))
          lKey.SetValue("", typeof(HostObject).GUID.ToString("B"));
    }

    public static IVsOutputWindowPane CreatePane(StringBuilder text)
    {
      return (IVsOutputWindowPane)ComObject.Create(null, new Dictionary<string, Member> {
        { "OutputString", a => { lock (text) text.Append(a[0]); return 0; } } },
        typeof(IVsOutputWindowPane));
    }

    /// <summary>A build status callback that records "BuildBegin" and "BuildEnd: n" after its prefix, and vetoes when asked.</summary>
    public static IVsBuildStatusCallback CreateCallback(string prefix, bool veto)
    {
      return (IVsBuildStatusCallback)ComObject.Create(prefix, new Dictionary<string, Member> {
        { "BuildBegin", a => { Tell(prefix + "BuildBegin"); if (veto) a[0] = 0; return 0; } },
        { "BuildEnd", a => { Tell(prefix + "BuildEnd: " + a[0]); return 0; } } },
        typeof(IVsBuildStatusCallback));
    }

    private static object ReadTasks(IVsTaskProvider provider)
    {
      IVsEnumTaskItems lItems;
      provider.EnumTaskItems(out lItems);
      IVsTaskItem[] lItem = new IVsTaskItem[1];
      VSTASKPRIORITY[] lPriority = new VSTASKPRIORITY[1];
      string lDocument, lText;
      int lLine, lColumn;
      while (lItems.Next(1, lItem, null) == VSConstants.S_OK)
      {
        lItem[0].get_Priority(lPriority);
        lItem[0].Document(out lDocument);
        lItem[0].Line(out lLine);
        lItem[0].Column(out lColumn);
        lItem[0].get_Text(out lText);
        Tell(string.Format("task: {0} {1}({2},{3}): {4}", lPriority[0], lDocument, lLine + 1, lColumn, lText));
      }
      return 0;
    }

    private static IVsWindowFrame Frame(string fileName)
    {
      object lBuffer = ComObject.Create(fileName, new Dictionary<string, Member> {
        { "ReloadDocData", a => { Tell("reload: " + fileName); return 0; } } },
        typeof(IVsTextLines), typeof(IVsPersistDocData));
      return (IVsWindowFrame)ComObject.Create(fileName, new Dictionary<string, Member> {
        { "Show", a => { Tell("show: " + fileName); return 0; } },
        { "GetProperty", a => { a[1] = (int)a[0] == (int)__VSFPROPID.VSFPROPID_DocData ? lBuffer : null; return 0; } } },
        typeof(IVsWindowFrame));
    }
  }
}

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.IO;
using System.Text;
using BranoMex.Oxygene.Project;
using BranoMex.Oxygene.VisualStudio.MSBuild;
using Microsoft.VisualStudio.Shell.Interop;
using Stubs;
using Xunit;

public class BuildTests
{
  private const string Targets =
    "<Target Name=\"Build\"><Message Text=\"compiling $(Configuration)\" Importance=\"high\" />" +
    "<Stubs.Warning Text=\"unused\" Code=\"W1\" File=\"a.pas\" LineNumber=\"3\" ColumnNumber=\"5\" />" +
    "<Stubs.Error Text=\"unknown\" Code=\"E2\" File=\"b.pas\" LineNumber=\"9\" ColumnNumber=\"2\" /></Target>" +
    "<Target Name=\"Rebuild\"><Message Text=\"full rebuild\" Importance=\"high\" /></Target>";

  private readonly StringBuilder fPane = new StringBuilder();

  private string Pane
  {
    get { lock (fPane) return fPane.ToString(); }
  }

  /// <summary>
  /// One callback with an empty prefix that never vetoes, so its lines read plain "BuildBegin" and
  /// "BuildEnd: n"; the cookie is not needed afterwards.
  /// </summary>
  private static void Advise(OxygeneForVisualStudio buildable)
  {
    uint lCookie;
    buildable.AdviseBuildStatusCallback(Shell.CreateCallback("", false), out lCookie);
  }

  /// <summary>
  /// Blocks until a BuildEnd line is recorded; without the wait the assertions could run while the
  /// build is still writing to the pane and the task list.
  /// </summary>
  private void Build(OxygeneForVisualStudio buildable, uint options)
  {
    Advise(buildable);
    buildable.StartBuild(Shell.CreatePane(fPane), options);
    Host.WaitFor(() => Shell.WasTold(l => l.StartsWith("BuildEnd")));
  }

  [Fact]
  public void Build_WritesThePaneAndATaskPerErrorAndWarning()
  {
    Build(Host.Buildable(Host.Load(Targets)), 0);
    Assert.Contains("compiling Debug", Pane);
    Assert.Contains("b.pas(9,2) : error : (E2) unknown", Pane);
    Assert.Equal(new[] { "BuildBegin", "task: TP_NORMAL a.pas(3,5): (W1) unused", "task: TP_HIGH b.pas(9,2): (E2) unknown", "BuildEnd: 0" }, Shell.Told);
  }

  [Fact]
  public void Rebuild_BuildsTheRebuildTarget()
  {
    // Options 1 is expected to run Rebuild instead of Build: its message appears, no "compiling"
    // line does, and with no error the success flag is 1.
    Build(Host.Buildable(Host.Load(Targets)), 1);
    Assert.Contains("full rebuild", Pane);
    Assert.DoesNotContain("compiling", Pane);
    Assert.Contains("BuildEnd: 1", Shell.Told);
  }

  [Fact]
  public void Veto_StopsTheBuildAndTheLaterCallbacksAreNotTold()
  {
    OxygeneForVisualStudio lBuildable = Host.Buildable(Host.Load(Targets));
    uint lCookie;
    // Callback A sets BuildBegin's continue argument to 0. The build is expected to stop there,
    // before B is told anything, before any pane output and without a BuildEnd. Nothing is
    // awaited, so all of this must already hold when StartBuild returns.
    lBuildable.AdviseBuildStatusCallback(Shell.CreateCallback("A ", true), out lCookie);
    lBuildable.AdviseBuildStatusCallback(Shell.CreateCallback("B ", false), out lCookie);
    lBuildable.StartBuild(Shell.CreatePane(fPane), 0);
    Assert.Equal(new[] { "A BuildBegin" }, Shell.Told);
    Assert.Equal("", Pane);
  }

  [Fact]
  public void Unadvise_FreesTheCookieForTheNextCallback()
  {
    OxygeneForVisualStudio lBuildable = Host.Buildable(Host.Load(Targets));
    uint lA, lB, lC;
    lBuildable.AdviseBuildStatusCallback(Shell.CreateCallback("A ", false), out lA);
    lBuildable.AdviseBuildStatusCallback(Shell.CreateCallback("B ", false), out lB);
    lBuildable.UnadviseBuildStatusCallback(lA);
    lBuildable.AdviseBuildStatusCallback(Shell.CreateCallback("C ", false), out lC);
    // Cookies count from 1 and a freed cookie is expected to be reused: A gets 1, B gets 2, and
    // after A is unadvised C takes 1.
    Assert.Equal(new uint[] { 1, 2, 1 }, new[] { lA, lB, lC });
    lBuildable.StartClean(Shell.CreatePane(fPane), 0);
    // Callbacks are expected to be told in cookie order, so C (cookie 1) precedes B (cookie 2),
    // and the clean ends with success flag 1.
    Assert.Equal(new[] { "C BuildBegin", "B BuildBegin", "C BuildEnd: 1", "B BuildEnd: 1" }, Shell.Told);
  }

  [Fact]
  public void Clean_IsReportedUnsupportedAndStillTellsBeginAndEnd()
  {
    OxygeneForVisualStudio lBuildable = Host.Buildable(Host.Load(Targets));
    // Both arrays start at 1 so that 0 afterwards shows the query actually wrote them.
    int[] lSupported = { 1 }, lReady = { 1 };
    lBuildable.QueryStartClean(0, lSupported, lReady);
    Assert.Equal(new[] { 0, 0 }, new[] { lSupported[0], lReady[0] });
    Advise(lBuildable);
    lBuildable.StartClean(Shell.CreatePane(fPane), 0);
    Assert.Equal(new[] { "BuildBegin", "BuildEnd: 1" }, Shell.Told);
  }

  [Fact]
  public void UpToDateCheck_FailsOnceACompileFileIsNewerThanTheOutput()
  {
    string lFolder = Host.NewFolder();
    Directory.CreateDirectory(Path.Combine(lFolder, "bin", "Debug"));
    OxygeneForVisualStudio lBuildable = Host.Buildable(Host.Load("<PropertyGroup><OutputPath>bin\\$(Configuration)\\</OutputPath><AssemblyName>T</AssemblyName>" +
      "<OutputType>Library</OutputType></PropertyGroup><ItemGroup><Compile Include=\"a.pas\" /></ItemGroup>", lFolder));
    File.WriteAllText(Path.Combine(lFolder, "a.pas"), "unit A;");
    File.WriteAllText(Path.Combine(lFolder, "bin", "Debug", "T.dll"), "");
    // The output the project names, bin\Debug\T.dll from OutputPath, AssemblyName and the Library
    // output type, is dated a minute ahead so the source is older at the first check, which is
    // expected to report 1.
    File.SetLastWriteTimeUtc(Path.Combine(lFolder, "bin", "Debug", "T.dll"), DateTime.UtcNow.AddMinutes(1));
    Advise(lBuildable);
    lBuildable.StartUpToDateCheck(Shell.CreatePane(fPane), 0);
    // Moving a.pas two minutes ahead makes it newer than the output, so the second check is
    // expected to report 0.
    File.SetLastWriteTimeUtc(Path.Combine(lFolder, "a.pas"), DateTime.UtcNow.AddMinutes(2));
    lBuildable.StartUpToDateCheck(Shell.CreatePane(fPane), 0);
    Assert.Equal(new[] { "BuildBegin", "BuildEnd: 1", "BuildBegin", "BuildEnd: 0" }, Shell.Told);
  }

  [Fact]
  public void Stop_EndsTheBuildBeforeItsLaterTargetsAndWaitsForBuildEnd()
  {
    OxygeneForVisualStudio lBuildable = Host.Buildable(Host.Load("<Target Name=\"Build\" DependsOnTargets=\"First;Later\" />" +
      "<Target Name=\"First\"><Message Text=\"first target\" Importance=\"high\" /><Exec Command=\"sleep 2\" /></Target>" +
      "<Target Name=\"Later\"><Message Text=\"later target\" Importance=\"high\" /></Target>"));
    Advise(lBuildable);
    lBuildable.StartBuild(Shell.CreatePane(fPane), 0);
    // Stops only once First has written its message and is inside the two-second sleep, so Later
    // has not started yet.
    Host.WaitFor(() => Pane.Contains("first target"));
    // Stop(1) asks for a synchronous stop. Nothing is awaited afterwards, so BuildEnd with flag 0
    // is expected to be recorded before Stop returns, and Later is expected never to run.
    lBuildable.Stop(1);
    Assert.Contains("BuildEnd: 0", Shell.Told);
    Assert.DoesNotContain("later target", Pane);
  }

  [Fact]
  public void Queries_ReportBuildOnlyAndHandOutTheConfiguration()
  {
    OxygeneConfiguration lConfiguration = Host.Load(Targets);
    OxygeneForVisualStudio lBuildable = Host.Buildable(lConfiguration);
    int[] lSupported = { 0 }, lReady = { 0 };
    lBuildable.QueryStartBuild(0, lSupported, lReady);
    Assert.Equal(new[] { 1, 1 }, new[] { lSupported[0], lReady[0] });
    // The same arrays, now holding 1 from the build query, are expected back as 0: the up-to-date
    // check is reported unsupported and not ready.
    lBuildable.QueryStartUpToDateCheck(0, lSupported, lReady);
    Assert.Equal(new[] { 0, 0 }, new[] { lSupported[0], lReady[0] });
    int lDone;
    // With no build started, QueryStatus is expected to give 0, get_ProjectCfg the very object
    // Host.Load returned, and Wait 0.
    lBuildable.QueryStatus(out lDone);
    IVsProjectCfg lProjectCfg;
    lBuildable.get_ProjectCfg(out lProjectCfg);
    Assert.Equal(0, lDone);
    Assert.Same(lConfiguration, lProjectCfg);
    Assert.Equal(0, lBuildable.Wait(100, 0));
  }

  [Fact]
  public void ProjectReferenceXml_SkipsProjectsTheSolutionBuildsWithMSBuild()
  {
    string lFolder = Host.NewFolder();
    File.WriteAllText(Path.Combine(lFolder, "Lib3.oxygene"), "<Project><PropertyGroup><ProjectGuid>{33333333-3333-3333-3333-333333333333}</ProjectGuid></PropertyGroup></Project>");
    OxygeneConfiguration lConfiguration = Host.Load("<ItemGroup>" +
      "<ProjectReference Include=\"..\\Lib1\\Lib1.oxygene\"><Project>{11111111-1111-1111-1111-111111111111}</Project></ProjectReference>" +
      "<ProjectReference Include=\"..\\Lib2\\Lib2.oxygene\"><Project>{22222222-2222-2222-2222-222222222222}</Project></ProjectReference>" +
      "<ProjectReference Include=\"Lib3.oxygene\" /></ItemGroup>", lFolder);
    Shell.OpenProject("Lib1.oxygene", new Guid("11111111-1111-1111-1111-111111111111"), 1);
    IOxygeneProject lProject;
    lConfiguration.GetProject(out lProject);
    string lPath = Path.Combine("..", "Lib2", "Lib2.oxygene");
    // Lib3 has no Project metadata, so its GUID is expected to come from the ProjectGuid in its
    // own file written above. Path.Combine makes Lib2's expected path use the platform's
    // separator.
    Assert.Equal("<tag><ProjectRef Project=\"{22222222-2222-2222-2222-222222222222}\">" + lPath + "</ProjectRef>" +
      "<ProjectRef Project=\"{33333333-3333-3333-3333-333333333333}\">Lib3.oxygene</ProjectRef></tag>", BuildHelper.GetProjectReferenceXml(lProject));
  }

  [Fact]
  public void HostObjects_AreToldAroundTheCompile_AlsoForAKeyWithoutSemicolon()
  {
    OxygeneForVisualStudio lBuildable = Host.Buildable(Host.Load("<Target Name=\"Build\"><Message Text=\"compiling\" /></Target>"));
    // A fresh project type GUID keeps host objects registered by other tests out of this one.
    string lType = Guid.NewGuid().ToString("B");
    Shell.RegisterHostObject(lType, "Build;Message");
    // Two keys for one project type, one with a "Target;Task" semicolon and one without, so two
    // HostObjects are expected. Each call is expected to reach both before the next call starts.
    Shell.RegisterHostObject(lType, "Build");
    lBuildable.LoadHostObjects(lType, null);
    lBuildable.CompileProject("", "<tag></tag>");
    lBuildable.CloseHostObjects();
    // Each line reads "host object: Call ...", so the third space-separated word is the call name;
    // "host object: Init x" gives "Init".
    Assert.Equal(new[] { "Init", "Init", "BeginBuild", "BeginBuild", "EndBuild", "EndBuild", "Close", "Close" },
      Shell.Told.ConvertAll(l => l.Split(' ')[2]));
  }

  [Fact]
  public void AvailableItemNames_AreTheProjectsAvailableItemNameItems()
  {
    OxygeneConfiguration lConfiguration = Host.Load("<ItemGroup><AvailableItemName Include=\"Content\" /><AvailableItemName Include=\"Page\" /></ItemGroup>");
    IOxygeneProject lProject;
    lConfiguration.GetProject(out lProject);
    StringCollection lItems = new StringCollection();
    Host.Buildable(lConfiguration).GetAvailableItemNames(lProject.ProjectFileName, lItems);
    // Expected in the order the items appear in the project.
    Assert.Equal(new[] { "Content", "Page" }, new List<string>(lItems.Cast<string>()));
  }

  [Fact]
  public void DebugLaunch_IsDisabledOnlyByTrue()
  {
    // "TRUE" is expected to disable the debug launch despite its case; "yes" is not.
    foreach (string lValue in new[] { "TRUE", "yes" })
    {
      OxygeneConfiguration lConfiguration = Host.Load("<PropertyGroup><DisableDebugLaunch>" + lValue + "</DisableDebugLaunch></PropertyGroup>");
      IOxygeneProject lProject;
      lConfiguration.GetProject(out lProject);
      Assert.Equal(lValue == "TRUE", Host.Buildable(lConfiguration).IsDebugLaunchDisabled(lProject.ProjectFileName));
    }
  }

  [Fact]
  public void Release_UnregistersTheTaskProvider()
  {
    Host.Buildable(Host.Load(Targets)).Release();
    // Expects exactly one UnregisterTaskProvider line, so Release unregisters the provider once.
    Assert.Single(Shell.Told, l => l.StartsWith("UnregisterTaskProvider"));
  }
}

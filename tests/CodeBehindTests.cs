using System.IO;
using BranoMex.Oxygene.Project;
using BranoMex.Oxygene.VisualStudio.Utilities;
using Stubs;
using Xunit;

public class CodeBehindTests
{
  private const string Button = "System.Web.UI.WebControls.Button";
  /// <summary>
  /// xUnit makes a new instance of the test class for each test, so each test gets its own binding
  /// and file.
  /// </summary>
  private readonly CodeBehindEventBinding fBinding = new CodeBehindEventBinding();
  private string fFile;

  /// <summary>Loads a project whose one Compile file is a unit with that type section and implementation part.</summary>
  private void Load(string types, string implementation)
  {
    string lFolder = Host.NewFolder();
    fFile = Path.Combine(lFolder, "Default.aspx.pas");
    File.WriteAllText(fFile, "namespace Site;\n\ninterface\n\ntype\n" + types + "\nimplementation\n\n" + implementation + "\nend.");
    OxygeneConfiguration lConfiguration = Host.Load("<ItemGroup><Compile Include=\"Default.aspx.pas\" /><Reference Include=\"System.Web\" /></ItemGroup>", lFolder);
    IOxygeneProject lProject;
    lConfiguration.GetProject(out lProject);
    // Initialize gets a null service provider and a hierarchy whose extensibility object reports
    // the project file as FullName.
    fBinding.Initialize(null, Shell.OpenProject(lProject.ProjectFileName, System.Guid.NewGuid(), 1));
  }

  private bool Exists(string handler)
  {
    bool lExists;
    fBinding.IsExistingEventHandler(fFile, "", fFile, "Site.Default", Button, "Click", handler, out lExists);
    return lExists;
  }

  private string[] Compatible()
  {
    string[] lHandlers;
    fBinding.GetCompatibleEventHandlers(fFile, "", fFile, "Site.Default", Button, "Click", out lHandlers);
    return lHandlers;
  }

  [Fact]
  public void EventHandler_IsNamedCreatedListedAndShown()
  {
    Load("  Default = public partial class(System.Web.UI.Page)\n  protected\n    method Page_Load(sender: Object; e: EventArgs);\n  end;\n",
      "method Default.Page_Load(sender: Object; e: EventArgs);\nbegin\nend;\n");
    string lHandler;
    // The expected name joins member and event with an underscore: Button1 and Click give
    // Button1_Click.
    fBinding.CreateUniqueEventHandlerName(fFile, "", fFile, "Site.Default", "Button1", "Click", out lHandler);
    Assert.Equal("Button1_Click", lHandler);
    Assert.False(Exists(lHandler));
    fBinding.CreateEventHandler(fFile, "", fFile, "Site.Default", Button, "Click", lHandler);
    // The class has only a protected section, so a private section is expected to be added before
    // its end. The body, made of begin, an indented empty line and end, is expected after the last
    // method and before "end.".
    Assert.Equal("namespace Site;\n\ninterface\n\ntype\n  Default = public partial class(System.Web.UI.Page)\n  protected\n" +
      "    method Page_Load(sender: Object; e: EventArgs);\n  private\n    method Button1_Click(sender: Object; e: EventArgs);\n  end;\n\n" +
      "implementation\n\nmethod Default.Page_Load(sender: Object; e: EventArgs);\nbegin\nend;\n\n" +
      "method Default.Button1_Click(sender: Object; e: EventArgs);\nbegin\n  \nend;\n\nend.", File.ReadAllText(fFile));
    Assert.True(Exists(lHandler));
    // Listed in file order, with the new handler after Page_Load.
    Assert.Equal(new[] { "Page_Load", "Button1_Click" }, Compatible());
    fBinding.ShowEventHandler(fFile, "", fFile, "Site.Default", Button, "Click", lHandler);
    // The document is expected to be reloaded before its frame is shown. Navigation goes to
    // zero-based row 20, the indented empty line after the new handler's begin. The column is 2:
    // that begin's indentation of 0, plus 2.
    Assert.Equal(new[] { "reload: " + fFile, "show: " + fFile, "navigate: " + fFile + " line 20 column 2" }, Shell.Told);
  }

  [Fact]
  public void CompatibleHandlers_AreThoseWithTheDelegatesParameterTypes()
  {
    Load("  Default = class\n  end;\n", "method Default.Clicked(sender: System.Object; e: EventArgs);\nbegin\nend;\n\n" +
      "method Default.Counted(sender: Object; e: Integer);\nbegin\nend;\n\nmethod Default.Loaded(sender, e: Object);\nbegin\nend;\n");
    // Clicked matches although it writes System.Object. Counted is rejected for its Integer e, and
    // Loaded for its Object e.
    Assert.Equal(new[] { "Clicked" }, Compatible());
  }

  [Fact]
  public void CreateEventHandler_DeclaresTheHandlerInAnExistingPrivateSection()
  {
    Load("  Default = class\n  private\n    fCount: Integer;\n  public\n    method Run;\n  end;\n", "");
    // The class is named Default here and Site.Default elsewhere; both are expected to find the
    // Default declaration.
    fBinding.CreateEventHandler(fFile, "", fFile, "Default", Button, "Click", "Go_Click");
    // The declaration is expected as the first line of the existing private section, before
    // fCount.
    Assert.Contains("  Default = class\n  private\n    method Go_Click(sender: Object; e: EventArgs);\n    fCount: Integer;\n  public\n", File.ReadAllText(fFile));
  }

  [Fact]
  public void ShowEventHandler_NavigatesIntoTheBodyByItsIndentation()
  {
    Load("  Default = class\n  end;\n", "method Default.Flat(sender: Object; e: EventArgs);\nbegin\nend;\n\n" +
      "method Default.Deep(sender: Object; e: EventArgs);\nvar\n  x: Integer;\n    begin\n    end;\n");
    fBinding.ShowEventHandler(fFile, "", fFile, "Default", Button, "Click", "Flat");
    fBinding.ShowEventHandler(fFile, "", fFile, "Default", Button, "Click", "Deep");
    fBinding.ShowEventHandler(fFile, "", fFile, "Default", Button, "Click", "Missing");
    // Each row is the zero-based line after the handler's begin, and each column is that begin's
    // indentation plus 2. Flat's begin sits on row 11 at column 0, giving 12 and 2; Deep's sits on
    // row 17 indented 4, giving 18 and 6. Missing navigates nowhere.
    Assert.Equal(new[] { "navigate: " + fFile + " line 12 column 2", "navigate: " + fFile + " line 18 column 6" }, Shell.Told.FindAll(l => l.StartsWith("navigate")));
  }

  [Fact]
  public void CreateEventHandler_ForAClassTheFileDoesNotDeclareChangesNothing()
  {
    Load("  Default = class\n  end;\n", "");
    string lBefore = File.ReadAllText(fFile);
    fBinding.CreateEventHandler(fFile, "", fFile, "Other", Button, "Click", "Go_Click");
    // A class name the file does not declare is expected to leave the file text unchanged.
    Assert.Equal(lBefore, File.ReadAllText(fFile));
  }
}

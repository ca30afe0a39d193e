// Stand-in for MSBuild's Warning and Error tasks as Visual Studio 2008's MSBuild has them: Mono's
// lack the LineNumber and ColumnNumber parameters. A project file names them with <UsingTask>.
using Microsoft.Build.Utilities;

namespace Stubs
{
  public class Warning : Task
  {
    public string Text { get; set; }
    public string Code { get; set; }
    public string File { get; set; }
    public int LineNumber { get; set; }
    public int ColumnNumber { get; set; }

    public override bool Execute()
    {
      Log.LogWarning(null, Code, null, File, LineNumber, ColumnNumber, 0, 0, Text);
      return true;
    }
  }

  public class Error : Warning
  {
    public override bool Execute()
    {
      Log.LogError(null, Code, null, File, LineNumber, ColumnNumber, 0, 0, Text);
      return false;
    }
  }
}

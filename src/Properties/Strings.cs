using System.Resources;

namespace BranoMex.Oxygene.MSBuild.Properties
{
  /// <summary>The build logger's strings, from Strings.restext; the ...2 ones take two format arguments.</summary>
  internal static class Strings
  {
    private static readonly ResourceManager fResources = new ResourceManager(typeof(Strings).FullName, typeof(Strings).Assembly);

    internal static string strError { get { return fResources.GetString("strError"); } }
    internal static string strWarning { get { return fResources.GetString("strWarning"); } }
    internal static string strTask2 { get { return fResources.GetString("strTask2"); } }
    internal static string strDoneTask2 { get { return fResources.GetString("strDoneTask2"); } }
    internal static string strTarget2 { get { return fResources.GetString("strTarget2"); } }
    internal static string strDoneTarget2 { get { return fResources.GetString("strDoneTarget2"); } }
    internal static string strInitial_properties { get { return fResources.GetString("strInitial_properties"); } }
    internal static string strInitial_items { get { return fResources.GetString("strInitial_items"); } }
  }
}

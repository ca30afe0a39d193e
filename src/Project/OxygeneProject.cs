using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ProjectModelInterop;
using MSBuildEngine = Microsoft.Build.BuildEngine;

namespace BranoMex.Oxygene.Project
{
  public enum BuildReferenceType
  {
    brtProject
  }

  public interface IOxygeneProjectReference
  {
    BuildReferenceType ReferenceType { get; }
  }

  public interface IOxygeneProjectProjectReference : IOxygeneProjectReference
  {
    string ProjectGUID { get; }
    string ProjectFullGUID { get; }
    string ProjectFileName { get; }
  }

  public interface IOxygeneProject
  {
    string ProjectFileName { get; }
    int ReferenceCount { get; }
    IOxygeneProjectReference Reference(int index);
    string ProjectPath();
    string SaveToXML();
    void SetActiveConfiguration(string configuration);
  }

  /// <summary>
  /// A project file loaded from disk: its XML, its path and folder, and its ProjectReference items.
  /// Loading it registers its ProjectInfo, by which the code-behind side finds its code model.
  /// </summary>
  public class OxygeneProject : IOxygeneProject
  {
    private readonly string fXml;
    private readonly List<IOxygeneProjectReference> fReferences = new List<IOxygeneProjectReference>();

    public OxygeneProject(string fileName)
    {
      ProjectFileName = Path.GetFullPath(fileName);
      fXml = File.ReadAllText(ProjectFileName);
      foreach (MSBuildEngine.BuildItem lItem in Evaluate().GetEvaluatedItemsByName("ProjectReference"))
        fReferences.Add(new ProjectReference(lItem.GetEvaluatedMetadata("Project"), FullPath(lItem.FinalItemSpec)));
      ProjectInfo.ProjectInfoByFileName[ProjectFileName] = new ProjectInfo(this);
    }

    public string ProjectFileName { get; private set; }
    internal string ActiveConfiguration { get; private set; }
    public int ReferenceCount { get { return fReferences.Count; } }

    public IOxygeneProjectReference Reference(int index)
    {
      return fReferences[index];
    }

    public string ProjectPath()
    {
      return Path.GetDirectoryName(ProjectFileName);
    }

    public string SaveToXML()
    {
      return fXml;
    }

    public void SetActiveConfiguration(string configuration)
    {
      ActiveConfiguration = configuration;
    }

    /// <summary>The project as MSBuild evaluates it for the active configuration.</summary>
    internal MSBuildEngine.Project Evaluate()
    {
      MSBuildEngine.Project lProject = new MSBuildEngine.Project(MSBuildEngine.Engine.GlobalEngine);
      if (ActiveConfiguration != null)
        lProject.GlobalProperties.SetProperty("Configuration", ActiveConfiguration);
      lProject.Load(ProjectFileName);
      return lProject;
    }

    /// <summary>The full paths of the items of that name in the evaluated project, such as the Compile files.</summary>
    internal List<string> ItemFiles(MSBuildEngine.Project evaluated, string itemName)
    {
      List<string> lFiles = new List<string>();
      foreach (MSBuildEngine.BuildItem lItem in evaluated.GetEvaluatedItemsByName(itemName))
        lFiles.Add(FullPath(lItem.FinalItemSpec));
      return lFiles;
    }

    /// <summary>A path of the project file, relative to its folder, written with either separator.</summary>
    internal string FullPath(string relativePath)
    {
      return Path.GetFullPath(Path.Combine(ProjectPath(), relativePath.Replace('\\', Path.DirectorySeparatorChar)));
    }

    private class ProjectReference : IOxygeneProjectProjectReference
    {
      public ProjectReference(string guid, string fileName)
      {
        ProjectGUID = guid;
        ProjectFileName = fileName;
      }

      public BuildReferenceType ReferenceType { get { return BuildReferenceType.brtProject; } }
      public string ProjectGUID { get; private set; }
      public string ProjectFileName { get; private set; }

      /// <summary>The GUID the referenced project file gives itself, when that file can be read.</summary>
      public string ProjectFullGUID
      {
        get
        {
          if (!File.Exists(ProjectFileName))
            return null;
          XmlDocument lDocument = new XmlDocument();
          lDocument.Load(ProjectFileName);
          XmlNodeList lGuids = lDocument.GetElementsByTagName("ProjectGuid");
          return lGuids.Count > 0 ? lGuids[0].InnerText : null;
        }
      }
    }
  }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BranoMex.Oxygene.Project;
using MSBuildEngine = Microsoft.Build.BuildEngine;

namespace ProjectModelInterop
{
  /// <summary>What is known of a loaded project, by its full file name.</summary>
  public class ProjectInfo
  {
    public static readonly Dictionary<string, ProjectInfo> ProjectInfoByFileName = new Dictionary<string, ProjectInfo>(StringComparer.OrdinalIgnoreCase);
    public readonly OxygeneProjectInfo OxygeneProjectInfo;

    public ProjectInfo(OxygeneProject project)
    {
      OxygeneProjectInfo = new OxygeneProjectInfo(project);
    }
  }

  /// <summary>
  /// Where a method's body starts: Line is its first line inside begin/end (zero-based), Column is
  /// minus the indentation of its begin, or -5000 for indentation 0 (there is no -0).
  /// </summary>
  public class ProjectFile
  {
    public int Line;
    public int Column;
  }

  /// <summary>
  /// The code model of a project: the methods that its Compile files implement, read anew at each
  /// call, and the events of the types in its referenced assemblies or the framework.
  /// </summary>
  public class OxygeneProjectInfo
  {
    private static readonly Regex fMethod = new Regex(@"^\s*method\s+(\w+)\.(\w+)\s*(?:\(([^)]*)\))?", RegexOptions.IgnoreCase);
    private readonly OxygeneProject fProject;

    public OxygeneProjectInfo(OxygeneProject project)
    {
      fProject = project;
    }

    public bool MethodExists(string className, string objectTypeName, string eventName, string handlerName, out ProjectFile file)
    {
      foreach (Method lMethod in Methods(className))
        if (string.Equals(lMethod.Name, handlerName, StringComparison.OrdinalIgnoreCase))
        {
          file = lMethod.Body;
          return true;
        }
      file = null;
      return false;
    }

    /// <summary>The names of the class's methods whose parameter types are those of the event's delegate.</summary>
    public string[] MethodsByDelegateName(string className, string objectTypeName, string eventName)
    {
      List<string> lTypes = new List<string>();
      foreach (ParameterInfo lParameter in GetDelegateSignature(objectTypeName, eventName).GetParameters())
        lTypes.Add(lParameter.ParameterType.Name);
      List<string> lNames = new List<string>();
      foreach (Method lMethod in Methods(className))
        if (string.Join(";", ParameterTypes(lMethod.Parameters).ToArray()).Equals(string.Join(";", lTypes.ToArray()), StringComparison.OrdinalIgnoreCase))
          lNames.Add(lMethod.Name);
      return lNames.ToArray();
    }

    /// <summary>The Invoke method of the event's delegate.</summary>
    public MethodInfo GetDelegateSignature(string objectTypeName, string eventName)
    {
      return FindType(objectTypeName).GetEvent(eventName).EventHandlerType.GetMethod("Invoke");
    }

    /// <summary>The signature as the language writes it, e.g. "(sender: Object; e: EventArgs)".</summary>
    public string GetSignatureText(MethodInfo signature)
    {
      List<string> lParameters = new List<string>();
      foreach (ParameterInfo lParameter in signature.GetParameters())
        lParameters.Add(lParameter.Name + ": " + lParameter.ParameterType.Name);
      string lText = "(" + string.Join("; ", lParameters.ToArray()) + ")";
      return signature.ReturnType == typeof(void) ? lText : lText + ": " + signature.ReturnType.Name;
    }

    /// <summary>The class's method implementations ("method Class.Name(...)"), each with its body's place.</summary>
    private IEnumerable<Method> Methods(string className)
    {
      string lClassName = className.Substring(className.LastIndexOf('.') + 1);
      foreach (string lFile in fProject.ItemFiles(fProject.Evaluate(), "Compile"))
      {
        string[] lLines = File.ReadAllLines(lFile);
        for (int i = 0; i < lLines.Length; i++)
        {
          Match lMethod = fMethod.Match(lLines[i]);
          if (lMethod.Success && string.Equals(lMethod.Groups[1].Value, lClassName, StringComparison.OrdinalIgnoreCase))
          {
            int lBegin = i;
            while (lBegin < lLines.Length - 1 && !lLines[lBegin].Trim().Equals("begin", StringComparison.OrdinalIgnoreCase))
              lBegin++;
            int lIndent = lLines[lBegin].Length - lLines[lBegin].TrimStart().Length;
            yield return new Method { Name = lMethod.Groups[2].Value, Parameters = lMethod.Groups[3].Value,
              Body = new ProjectFile { Line = lBegin + 1, Column = lIndent == 0 ? -5000 : -lIndent } };
          }
        }
      }
    }

    /// <summary>The types of a parameter list, one per parameter: "a, b: Integer" gives Integer twice.</summary>
    private static List<string> ParameterTypes(string parameters)
    {
      List<string> lTypes = new List<string>();
      foreach (string lGroup in parameters.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
      {
        string[] lNamesAndType = lGroup.Split(':');
        string lType = lNamesAndType[lNamesAndType.Length - 1].Trim();
        foreach (string lName in lNamesAndType[0].Split(','))
          lTypes.Add(lType.Substring(lType.LastIndexOf('.') + 1));
      }
      return lTypes;
    }

    private class Method
    {
      public string Name;
      public string Parameters;
      public ProjectFile Body;
    }

    private Type FindType(string typeName)
    {
      Type lType = Type.GetType(typeName);
      foreach (MSBuildEngine.BuildItem lReference in fProject.Evaluate().GetEvaluatedItemsByName("Reference"))
      {
        if (lType != null)
          break;
        string lHintPath = lReference.GetEvaluatedMetadata("HintPath");
        Assembly lAssembly = lHintPath != "" ? Assembly.LoadFrom(fProject.FullPath(lHintPath)) : Assembly.LoadWithPartialName(lReference.FinalItemSpec);
        if (lAssembly != null)
          lType = lAssembly.GetType(typeName);
      }
      return lType;
    }
  }
}

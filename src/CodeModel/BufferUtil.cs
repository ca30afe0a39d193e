using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BranoMex.Oxygene.VisualStudio.Utilities;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace TextBufferInterop
{
  public static class EditorDefaults
  {
    /// <summary>The indentation inside a method body, and of a member inside its section.</summary>
    public const int DefaultOffset = 2;
  }

  public enum RefactoringVisibilityKind
  {
    rvkPrivate
  }

  /// <summary>The place an edit goes to: the class it is made in.</summary>
  public interface IOxygeneBeforeEditing
  {
    string ClassName { get; }
  }

  /// <summary>A code-behind file: its text, as lines, which it edits as a code model, and its editor.</summary>
  public class CodeBehindString
  {
    private readonly string fFileName;
    private readonly string fNewLine;
    internal readonly List<string> Lines;

    public CodeBehindString(string fileName, IVsHierarchy hierarchy)
    {
      fFileName = fileName;
      string lText = File.ReadAllText(fileName);
      fNewLine = lText.Contains("\r\n") ? "\r\n" : "\n";
      Lines = new List<string>(lText.Split(new string[] { fNewLine }, StringSplitOptions.None));
    }

    /// <summary>The file's text buffer, from the document's window frame.</summary>
    public static IVsTextLines GetBufferAt(string fileName)
    {
      object lDocData;
      FileUtils.OpenFrame(fileName).GetProperty((int)__VSFPROPID.VSFPROPID_DocData, out lDocData);
      return lDocData as IVsTextLines;
    }

    /// <summary>The place of the class of that name (without namespace) that the file declares.</summary>
    public IOxygeneBeforeEditing CreateContext(string className)
    {
      ClassLine(className);
      return new Context { ClassName = className };
    }

    internal int ClassLine(string className)
    {
      Regex lDeclaration = new Regex(@"^\s*" + Regex.Escape(className) + @"\s*=.*\bclass\b", RegexOptions.IgnoreCase);
      int lLine = Lines.FindIndex(l => lDeclaration.IsMatch(l));
      if (lLine < 0)
        throw new ArgumentException("No class " + className + " is declared in " + fFileName);
      return lLine;
    }

    internal void Save()
    {
      File.WriteAllText(fFileName, string.Join(fNewLine, Lines.ToArray()));
    }

    /// <summary>The open buffer of the file reloads it.</summary>
    public void NotifyEditorContextChanged()
    {
      IVsPersistDocData lDocData = GetBufferAt(fFileName) as IVsPersistDocData;
      if (lDocData != null)
        lDocData.ReloadDocData(0);
    }

    private class Context : IOxygeneBeforeEditing
    {
      public string ClassName { get; set; }
    }
  }

  /// <summary>Edits a code-behind file in the class of the context in use.</summary>
  public class BufferUtil
  {
    private IOxygeneBeforeEditing fContext;

    public BufferUtil(CodeBehindString codeBehind)
    {
      CodeModel = codeBehind;
    }

    public CodeBehindString CodeModel { get; private set; }

    public CodeBehindString Editor
    {
      get { return CodeModel; }
    }

    public void UseContext(IOxygeneBeforeEditing context)
    {
      fContext = context;
    }

    /// <summary>
    /// Adds the declaration to the class under the visibility's section (made before the class's end
    /// when there is none), and the implementation before the unit's final "end.".
    /// </summary>
    public void AddMethod(string definition, bool addDefinition, string implementation, bool implementationInClass, RefactoringVisibilityKind visibility, bool classMethod)
    {
      List<string> lLines = CodeModel.Lines;
      int lUnitEnd = lLines.FindLastIndex(l => l.Trim().Equals("end.", StringComparison.OrdinalIgnoreCase));
      int lClass = CodeModel.ClassLine(fContext.ClassName);
      int lClassEnd = lLines.FindIndex(lClass, l => l.Trim().Equals("end;", StringComparison.OrdinalIgnoreCase));
      string lSection = visibility.ToString().Substring(3).ToLowerInvariant();
      int lSectionAt = lLines.FindIndex(lClass, lClassEnd - lClass, l => l.Trim().Equals(lSection, StringComparison.OrdinalIgnoreCase));
      string lIndent = lLines[lClass].Substring(0, lLines[lClass].Length - lLines[lClass].TrimStart().Length);
      // Everything is found before the first change, so a class or unit end that is missing changes nothing.
      lLines.InsertRange(lUnitEnd, (implementation + "\r\n").Split(new string[] { "\r\n" }, StringSplitOptions.None));
      if (!addDefinition)
        return;
      if (lSectionAt < 0)
      {
        lLines.Insert(lClassEnd, lIndent + lSection);
        lSectionAt = lClassEnd;
      }
      lLines.Insert(lSectionAt + 1, lIndent + new string(' ', EditorDefaults.DefaultOffset) + definition);
    }

    /// <summary>Writes the text back to the file, unless the edit is cancelled.</summary>
    public void FinishEditing(bool cancel)
    {
      if (!cancel)
        CodeModel.Save();
    }
  }
}

/*
 * Connects a Visual Studio web designer's code-behind event requests to an Oxygene project model,
 * and runs in-process MSBuild builds whose output goes to loggers. CodeBehindEventBinding needs
 * Initialize first: it looks up the project model from the hierarchy root, and the handler queries
 * and CreateEventHandler all read that model. Close releases it. BuildHelper writes project
 * references as an XML fragment and builds a project with global properties and loggers attached.
 * BuildLogger filters build events by verbosity, formats them and passes each line to an
 * overridable WriteLine; the two comparers sort properties and items for that output.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Build.BuildEngine;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Web.Application;
using Microsoft.Win32;
using BranoMex.Oxygene.Project;
using BranoMex.Oxygene.VisualStudio.Build;
using BranoMex.Oxygene.VisualStudio.Utilities;
using TextBufferInterop;
using ProjectModelInterop;
using Properties = BranoMex.Oxygene.MSBuild.Properties;

namespace BranoMex.Oxygene.VisualStudio.Utilities
{
  [ComVisible(true), Guid("2654B7D3-0086-4846-8545-B776C40D9C07")]
  public partial class CodeBehindEventBinding : IVsCodeBehindEventBinding
  {
    private Microsoft.VisualStudio.OLE.Interop.IServiceProvider fServiceProvider = null;
    /// <summary>
    /// Hierarchy given to Initialize; CreateEventHandler passes it to CodeBehindString so the
    /// code-behind buffer can be resolved within this project.
    /// </summary>
    private IVsHierarchy fHierarchy = null;
    /// <summary>
    /// Project model that answers every method and delegate lookup. It is set only by Initialize
    /// and cleared by Close, so those lookups need an Initialize call before them.
    /// </summary>
    private OxygeneProjectInfo fProjectInfo = null;
    /// <summary>
    /// Moves the caret to an existing handler. Nothing happens when the method is not found or the
    /// buffer cannot be obtained, and the call returns 0 in every case.
    /// </summary>
    public int ShowEventHandler(string fileMoniker, string tagName, string codeBehindFile, string className, string objectTypeName, 
      string eventName, string handlerName)
    {
      ProjectFile lFile;
      if (fProjectInfo.MethodExists(className, objectTypeName, eventName, handlerName, out lFile))
      {
        IVsTextLines lLines = CodeBehindString.GetBufferAt(codeBehindFile);
        if (lLines != null)
        {
          // Column -5000 is replaced by the default offset. Any other negative column is negated
          // and then offset, so -3 becomes 3 + EditorDefaults.DefaultOffset.
          if (lFile.Column == -5000)
            lFile.Column = EditorDefaults.DefaultOffset;
          else if (lFile.Column < 0)
            lFile.Column = -lFile.Column + EditorDefaults.DefaultOffset;
          // The file is opened first so the navigation below lands in a visible editor.
          FileUtils.OpenFile(codeBehindFile);
          var lGUID = VSConstants.LOGVIEWID_TextView;
          var lService = Package.GetGlobalService(typeof(SVsTextManager)) as IVsTextManager;
          // Start and end positions are equal, so the caret is placed without selecting text.
          lService.NavigateToLineAndColumn(lLines, ref lGUID, lFile.Line, lFile.Column, lFile.Line, lFile.Column);
        }
      }
      return 0;
    }
    /// <summary>
    /// Static bindings are not implemented, which agrees with IsStaticEventBindingSupported
    /// reporting false.
    /// </summary>
    public int RemoveStaticEventBinding(string fileMoniker, string tagName, string codeBehindFile, string className, string memberName, string eventName, string handlerName)
    {
      return VSConstants.E_NOTIMPL;
    }
    public int IsStaticEventBindingSupported(string fileMoniker, string tagName, string codeBehindFile, string className, out bool supported)
    {
      supported = false;
      return 0;
    }
    /// <summary>
    /// Only the yes or no answer is returned; the location found in lMethod is discarded.
    /// </summary>
    public int IsExistingEventHandler(string fileMoniker, string tagName, string codeBehindFile, string className, string objectTypeName, string eventName, string handlerName, out bool isExistingHandler)
    {
      ProjectFile lMethod;
      isExistingHandler = fProjectInfo.MethodExists(className, objectTypeName, eventName, handlerName, out lMethod);
      return 0;
    }
    /// <summary>
    /// Reads the root item's automation object, which must cast to EnvDTE.Project. Its FullName is
    /// the key into ProjectInfoByFileName, so the project must already be registered there under
    /// that path.
    /// </summary>
    public int Initialize(Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider, IVsHierarchy hierarchy)
    {
      fServiceProvider = serviceProvider;
      fHierarchy = hierarchy;
      Object lHierarchyProperty;
      fHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out lHierarchyProperty);
      int result = 0;
      EnvDTE.Project lProject = (EnvDTE.Project)lHierarchyProperty;
      fProjectInfo = ProjectInfo.ProjectInfoByFileName[lProject.FullName].OxygeneProjectInfo;
      return result;
    }
    public int GetStaticEventBinding(string fileMoniker, string tagName, string codeBehindFile, string className, string memberName, string eventName, out string handlerName)
    {
      handlerName = null;
      return VSConstants.E_NOTIMPL;
    }
    /// <summary>
    /// Returns the names of the class's methods that ProjectInfo matches to the delegate of the
    /// given object type and event.
    /// </summary>
    public int GetCompatibleEventHandlers(string fileMoniker, string tagName, string codeBehindFile, string className, string objectTypeName, string eventName, out string[] compatibleEventHandlers)
    {
      compatibleEventHandlers = fProjectInfo.MethodsByDelegateName(className, objectTypeName, eventName);
      int result = 0;
      return result;
    }
    public int CreateUniqueEventHandlerName(string fileMoniker, string tagName, string codeBehindFile, string className, string memberName, string eventName, out string handlerName)
    {
      // Member "Button1" and event "Click" give "Button1_Click". The project is not consulted for
      // names already in use.
      handlerName = String.Format("{0}_{1}", memberName, eventName);
      return 0;
    }
    /// <summary>
    /// Adds a private handler whose signature matches the event's delegate. Any exception, from the
    /// lookup or from the edit, becomes E_FAIL.
    /// </summary>
    public int CreateEventHandler(string fileMoniker, string tagName, string codeBehindFile, string className, string objectTypeName, string eventName, string handlerName)
    {
      try
      {
        String lClassName = className;
        // Strips any namespace, so "MyApp.Default" becomes "Default". A name without a dot is used
        // unchanged.
        Int32 lLastDotPos = lClassName.LastIndexOf('.');
        if (lLastDotPos > -1)
          lClassName = lClassName.Substring(lLastDotPos+1);
        var lDelegateSignature = fProjectInfo.GetDelegateSignature(objectTypeName, eventName);
        BufferUtil lBuffer = new BufferUtil(new CodeBehindString(codeBehindFile, fHierarchy));
        // The editing context is captured before any text is built and is applied through
        // UseContext just before the method is added.
        IOxygeneBeforeEditing lBeforeEdit = lBuffer.CodeModel.CreateContext(lClassName);
        String lMethodSignature = fProjectInfo.GetSignatureText(lDelegateSignature);
        // Declaration text: "method " + handler name + the delegate-derived signature text + ";".
        String lCodeDefText = String.Format("method {0}{1};", handlerName, lMethodSignature);
        // Implementation text is qualified with the short class name, e.g. "method
        // Default.Button1_Click" plus the signature, followed by an empty begin/end block.
        String lCodeImplText = String.Format("method {0}.{1}{2};\r\nbegin\r\n  \r\nend;", lClassName, handlerName, lMethodSignature);
        lBuffer.UseContext(lBeforeEdit);
        try
        {
          lBuffer.AddMethod(lCodeDefText, true, lCodeImplText, false, RefactoringVisibilityKind.rvkPrivate, false);
        }
        finally
        {
          // This runs even if AddMethod throws, so editing is always finished and the editor
          // notified. Any exception then reaches the outer catch, which reports the failure.
          lBuffer.FinishEditing(false);
          lBuffer.Editor.NotifyEditorContextChanged();
        }
      }
      catch (Exception)
      {
        return VSConstants.E_FAIL;
      }
      return 0;
    }
    /// <summary>
    /// Drops all three references. Any later query needs another Initialize call.
    /// </summary>
    public int Close()
    {
      fHierarchy = null;
      fServiceProvider = null;
      fProjectInfo = null;
      return 0;
    }
    public int AddStaticEventBinding(string fileMoniker, string tagName, string codeBehindFile, string className, string objectTypeName, string memberName, string eventName, string handlerName)
    {
      return VSConstants.E_NOTIMPL;
    }
  }
}

public class BuildHelper
{
  /// <summary>
  /// Returns "&lt;tag&gt;" followed by one ProjectRef element per project reference that is not
  /// skipped, then "&lt;/tag&gt;". Assembly and other reference kinds are ignored.
  /// </summary>
  public static string GetProjectReferenceXml(IOxygeneProject project)
  {
    IVsSolution lSolution = (IVsSolution)Package.GetGlobalService(typeof(IVsSolution));
    IVsHierarchy lHierarchy;
    StringBuilder lDependentsBuilder = new StringBuilder("<tag>");
    for (int i = 0, j = project.ReferenceCount-1; i<= j; i++)
    {
      IOxygeneProjectReference lReference = project.Reference(i);
      if (lReference.ReferenceType == BuildReferenceType.brtProject)
      {
        IOxygeneProjectProjectReference lProjectReference = (IOxygeneProjectProjectReference)lReference;
        bool lSkip = false;
        Guid guid;
        // ProjectGUID takes precedence over ProjectFullGUID. A reference with neither is skipped
        // entirely, and a malformed GUID string makes the Guid constructor throw.
        if (!String.IsNullOrEmpty(lProjectReference.ProjectGUID))
          guid = new Guid(lProjectReference.ProjectGUID);
        else if (!String.IsNullOrEmpty(lProjectReference.ProjectFullGUID))
          guid = new Guid(lProjectReference.ProjectFullGUID);
        else
          continue;
        // When the GUID matches no loaded project the call fails, lSkip stays false and the
        // reference is still written.
        if (ErrorHandler.Succeeded(lSolution.GetProjectOfGuid(ref guid, out lHierarchy)))
        {
          IVsProjectBuildSystem lBuildSystem = lHierarchy as IVsProjectBuildSystem;
          if (lBuildSystem != null)
          {
            uint lKind;
            if (ErrorHandler.Succeeded(lBuildSystem.GetBuildSystemKind(out lKind)))
              if (lKind == (uint)_BuildSystemKindFlags.BSK_MSBUILD)
                lSkip = true;
          }
        }
        // A reference is skipped only when its project is loaded in the solution and reports the
        // MSBuild build system kind. Every other project reference is written with the GUID found
        // above and a path relative to this project.
        if (!lSkip)
          lDependentsBuilder.AppendFormat("<ProjectRef Project=\"{0}\">{1}</ProjectRef>", String.IsNullOrEmpty(lProjectReference.ProjectGUID) ? lProjectReference.ProjectFullGUID : lProjectReference.ProjectGUID, FileUtils.MakeRelativeFileName(project.ProjectPath(), lProjectReference.ProjectFileName));
      }
    }
    lDependentsBuilder.Append("</tag>");
    return lDependentsBuilder.ToString();
  }
  /// <summary>
  /// Builds in memory from projectXml and returns the engine's success flag. Events come back in
  /// buildEvents only when an output pane is given.
  /// </summary>
  public static bool BuildProject(string projectPath, string projectXml, string config, [DefaultParameterValue(false)] bool rebuild, string projectOutputs, [DefaultParameterValue(null)] IVsOutputWindowPane output, string target, out BuildEvent[] buildEvents, [DefaultParameterValue(null)] BuildOptions buildOptions)
  {
    bool lResult;
    Engine lEngine = new Engine();
    // This logger is always registered at Diagnostic level. Its lines go to the base WriteLine.
    BuildLogger lBuildLogger = new BuildLogger();
    lBuildLogger.Verbosity = LoggerVerbosity.Diagnostic;
    lEngine.RegisterLogger(lBuildLogger);
    OutputPaneLogger lVSLogger = null;
    if (output != null)
    {
      lVSLogger = new OutputPaneLogger(output);
      // The pane logger's verbosity comes from the user's MSBuildLoggerVerbosity setting under
      // "General", defaulting to Detailed.
      RegistryKey lSettings = FileUtils.UserRegistryRoot.OpenSubKey("General");
      int lMSBuildLoggerVerbosity = Convert.ToInt32(lSettings.GetValue("MSBuildLoggerVerbosity", (int)LoggerVerbosity.Detailed));
      lSettings.Close();
      lVSLogger.Verbosity = (LoggerVerbosity)lMSBuildLoggerVerbosity;
      lEngine.RegisterLogger(lVSLogger);
    }
    Project lProject = new Project(lEngine);
    // "C:\VS\Common7\IDE\" loses its trailing separator, giving "C:\VS\Common7\IDE". Two
    // GetDirectoryName calls then give "C:\VS", which becomes VSINSTALLDIR. An empty InstallDir
    // sets nothing.
    string lvsinsdir = (string)FileUtils.ApplicationRegistryRoot.GetValue("InstallDir", "");
    if (lvsinsdir != "")
    {
      if (lvsinsdir.EndsWith(new string(Path.DirectorySeparatorChar, 1)))
        lvsinsdir = Path.GetDirectoryName(lvsinsdir);
      lvsinsdir = Path.GetDirectoryName(Path.GetDirectoryName(lvsinsdir));
      lProject.GlobalProperties.SetProperty("VSINSTALLDIR", lvsinsdir);
    }
    lProject.LoadXml(projectXml);
    // Set after LoadXml so the in-memory project has projectPath as its file location.
    lProject.FullFileName = projectPath;
    lProject.GlobalProperties.SetProperty("Configuration", config);
    lProject.GlobalProperties.SetProperty("VSIDEResolvedNonMSBuildProjectOutputs", projectOutputs);
    lProject.GlobalProperties.SetProperty("BuildingInsideVisualStudio", "true");
    // PrepareProject runs before BeginBuild, and EndBuild runs once BuildProject returns, whether
    // the build succeeded or failed.
    if (buildOptions != null)
    {
      buildOptions.PrepareProject(lProject);
      buildOptions.BeginBuild();
    }
    // A non-empty target wins; otherwise the rebuild flag selects "rebuild" or "build".
    lResult = lEngine.BuildProject(lProject, target != "" ? target : (rebuild ? "rebuild" : "build"));
    if (buildOptions != null)
      buildOptions.EndBuild();
    if (lVSLogger != null)
      buildEvents = lVSLogger.Log;
    else
      buildEvents = null;
    // Both loggers are detached before returning, so the engine holds no reference to the output
    // pane.
    lEngine.UnregisterAllLoggers();
    return lResult;
  }
}

public class BuildLogger : Logger
{
  private string FormatError(string iType, string iFile, int iColumn, int iLine, string iCode, string iMessage)  {
    var lb = new StringBuilder();
    if ((iFile != null) && (iFile != string.Empty)) {
      lb.Append(iFile);
      if ((iColumn > 0) || (iLine > 0)) {
        lb.Append('(');
        if (iLine > 0) lb.Append(iLine);
        if (iColumn > 0) lb.AppendFormat(",{0}", iColumn);
        lb.Append(')');
      }
    }
    lb.AppendFormat(" : {0} : ", iType);
    if ((iCode != null) && (iCode != string.Empty)) lb.AppendFormat("({0}) ", iCode);
    lb.Append(iMessage);
    return lb.ToString();
  }
  protected void OnErrorRaised(object sender, BuildErrorEventArgs e) {
    LogMessage(FormatError(Properties.Strings.strError, e.File, e.ColumnNumber, e.LineNumber, e.Code, e.Message)); 
  }
  protected void OnWarningRaised(object sender, BuildWarningEventArgs e) {
    LogMessage(FormatError(Properties.Strings.strWarning, e.File, e.ColumnNumber, e.LineNumber, e.Code, e.Message));  
  }
  protected void OnMessageRaised(object sender, BuildMessageEventArgs e) 
  {
    // A message is logged when verbosity is Diagnostic. Otherwise it is logged when High
    // importance meets Minimal, Normal importance meets Normal, or Low importance meets Detailed.
    if (!(IsVerbosityAtLeast(LoggerVerbosity.Diagnostic) || e.Importance == MessageImportance.High && IsVerbosityAtLeast(LoggerVerbosity.Minimal)) &&
      (e.Importance != MessageImportance.Normal || !IsVerbosityAtLeast(LoggerVerbosity.Normal)) && 
      (e.Importance != MessageImportance.Low || !IsVerbosityAtLeast(LoggerVerbosity.Detailed))) 
      return;
    LogMessage(e.Message);  
  }
  /// <summary>
  /// Task and target start and finish lines appear only at Diagnostic verbosity.
  /// </summary>
  protected void OnTaskStarted(object sender, TaskStartedEventArgs e) {
    if (IsVerbosityAtLeast(LoggerVerbosity.Diagnostic))  
      LogMessage(Properties.Strings.strTask2, e.TaskName, e.Message);
  }
  protected void OnTaskFinished(object sender, TaskFinishedEventArgs e) {
    if (IsVerbosityAtLeast(LoggerVerbosity.Diagnostic))  
      LogMessage(Properties.Strings.strDoneTask2, e.TaskName, e.Message);
  }
  protected void OnTargetStarted(object sender, TargetStartedEventArgs e) {
    if (IsVerbosityAtLeast(LoggerVerbosity.Diagnostic))  
      LogMessage(Properties.Strings.strTarget2, e.TargetName, e.TargetFile);
  }
  protected void OnTargetFinished(object sender, TargetFinishedEventArgs e) {
    if (IsVerbosityAtLeast(LoggerVerbosity.Diagnostic))
      LogMessage(Properties.Strings.strDoneTarget2, e.TargetName, e.ProjectFile);
  }
  /// <summary>
  /// At Detailed verbosity or above, a project start dumps its initial properties and items.
  /// </summary>
  protected void OnProjectStarted(object sender, ProjectStartedEventArgs e) {
    if (IsVerbosityAtLeast(LoggerVerbosity.Detailed)) {
      LogProperties(e.Properties);
      LogItems(e.Items);
    }
  }
  protected void OnProjectFinished(object sender, ProjectFinishedEventArgs e) {}
  /// <summary>
  /// Copies the entries into a list and sorts them by key, ignoring case, so the output order does
  /// not depend on the source collection. A null collection prints only the heading.
  /// </summary>
  protected void LogProperties(IEnumerable iProps) {
    LogMessage(Properties.Strings.strInitial_properties);
    ArrayList lSortedProps = new ArrayList();
    if (iProps != null) foreach (DictionaryEntry lProp in iProps) lSortedProps.Add(lProp);
    lSortedProps.Sort(new DictionaryEntryComparer());
    if (lSortedProps != null) foreach (DictionaryEntry lProp in lSortedProps) LogMessage("  {0,-30} = {1}", lProp.Key, lProp.Value);
  }
  /// <summary>
  /// Each entry's key is printed, then its value. An ArrayList of task items is printed sorted by
  /// ItemSpec, and a single task item is printed indented. Any other value prints the key alone.
  /// </summary>
  protected void LogItems(IEnumerable iItems) {
    LogMessage(Properties.Strings.strInitial_items);
    if (iItems != null) foreach (DictionaryEntry lItem in iItems) {
      LogMessage((string)lItem.Key);
      if (lItem.Value is ArrayList) {
        ArrayList lG = (ArrayList)lItem.Value;
        if (lG.Count != 0) {
          // Sorts the caller's list in place, not a copy.
          lG.Sort(new TaskItemComparer());
          if (lG != null) foreach (ITaskItem lEntry in lG) LogMessage("  " + lEntry.ItemSpec);
        }
      } else if (lItem.Value is ITaskItem)
        LogMessage("  {0}", ((ITaskItem)lItem.Value).ItemSpec);
    }
  }
  /// <summary>
  /// Every logged line ends here. The method does nothing unless a derived class overrides it to
  /// send text somewhere.
  /// </summary>
  protected virtual void WriteLine(string iMessage) 
  {
  }
  protected void WriteLine(string iMessage, params object[] iArgs) { 
    WriteLine(string.Format(iMessage, iArgs)); 
  }
  /// <summary>
  /// The single-argument overload skips string.Format, so braces in raw build messages are printed
  /// without being treated as placeholders.
  /// </summary>
  protected void LogMessage(string iMessage) { WriteLine(iMessage); }
  protected void LogMessage(string iMessage, params object[] iArgs) { WriteLine(iMessage, iArgs); }
  /// <summary>
  /// Subscribes nine handlers. The ProjectFinished handler does nothing.
  /// </summary>
  public override void Initialize(IEventSource iEventSource) {
    iEventSource.ProjectStarted += new ProjectStartedEventHandler(OnProjectStarted);
    iEventSource.TaskStarted += new TaskStartedEventHandler(OnTaskStarted);
    iEventSource.TaskFinished += new TaskFinishedEventHandler(OnTaskFinished);
    iEventSource.MessageRaised += new BuildMessageEventHandler(OnMessageRaised);
    iEventSource.WarningRaised += new BuildWarningEventHandler(OnWarningRaised);
    iEventSource.ErrorRaised += new BuildErrorEventHandler(OnErrorRaised);
    iEventSource.ProjectFinished += new ProjectFinishedEventHandler(OnProjectFinished);
    iEventSource.TargetStarted += new TargetStartedEventHandler(OnTargetStarted);
    iEventSource.TargetFinished += new TargetFinishedEventHandler(OnTargetFinished);
  }
  public override void Shutdown() { 
  }
}

/// <summary>
/// Orders DictionaryEntry values by their keys, cast to string, ignoring case and using the current
/// culture.
/// </summary>
internal class DictionaryEntryComparer : IComparer
{
  public int Compare(object o1, object o2) {
    return String.Compare((string)((DictionaryEntry)o1).Key, (string)((DictionaryEntry)o2).Key, true, CultureInfo.CurrentCulture);
  }
}

/// <summary>
/// Orders task items by ItemSpec, ignoring case and using the current culture.
/// </summary>
internal class TaskItemComparer : IComparer
{
  public int Compare(object o1, object o2) {
    return String.Compare(((ITaskItem)o1).ItemSpec, ((ITaskItem)o2).ItemSpec, true, CultureInfo.CurrentCulture);
  }
}

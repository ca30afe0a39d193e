using System;
using System.Collections.Generic;
using Microsoft.Build.Framework;
using Microsoft.VisualStudio.Shell.Interop;

namespace BranoMex.Oxygene.VisualStudio.Build
{
  /// <summary>A compiler error or warning; lines are zero-based.</summary>
  public class BuildEvent
  {
    public string Error;
    public string Message;
    public string File;
    public int Line;
    public int Column;
    public int EndLine;
    public int EndColumn;
  }

  public class BuildErrorEvent : BuildEvent
  {
  }

  public class BuildWarningEvent : BuildEvent
  {
  }

  /// <summary>
  /// Writes the build's lines to an output pane, and keeps each error and warning as a BuildEvent.
  /// A stop that BuildCancellation requests ends the build at its next event.
  /// </summary>
  public class OutputPaneLogger : BuildLogger
  {
    private readonly IVsOutputWindowPane fPane;
    private readonly List<BuildEvent> fLog = new List<BuildEvent>();

    public OutputPaneLogger(IVsOutputWindowPane pane)
    {
      fPane = pane;
    }

    public BuildEvent[] Log
    {
      get { return fLog.ToArray(); }
    }

    protected override void WriteLine(string iMessage)
    {
      fPane.OutputString(iMessage + Environment.NewLine);
    }

    public override void Initialize(IEventSource iEventSource)
    {
      base.Initialize(iEventSource);
      iEventSource.AnyEventRaised += (sender, e) => BuildCancellation.EndIfRequested();
      iEventSource.ErrorRaised += (sender, e) => Keep(new BuildErrorEvent(), e.Code, e.Message, e.File, e.LineNumber, e.ColumnNumber, e.EndLineNumber, e.EndColumnNumber);
      iEventSource.WarningRaised += (sender, e) => Keep(new BuildWarningEvent(), e.Code, e.Message, e.File, e.LineNumber, e.ColumnNumber, e.EndLineNumber, e.EndColumnNumber);
    }

    public override void Shutdown()
    {
      BuildCancellation.Drop();
    }

    private void Keep(BuildEvent buildEvent, string code, string message, string file, int line, int column, int endLine, int endColumn)
    {
      buildEvent.Error = code;
      buildEvent.Message = message;
      buildEvent.File = file;
      buildEvent.Line = line - 1;
      buildEvent.Column = column;
      buildEvent.EndLine = endLine - 1;
      buildEvent.EndColumn = endColumn;
      fLog.Add(buildEvent);
    }
  }

  /// <summary>
  /// A request to stop the running build: its first build event after the request ends it. The
  /// request is dropped then, or when that build ends first.
  /// </summary>
  public static class BuildCancellation
  {
    private static volatile bool fRequested;

    public static void Cancel()
    {
      fRequested = true;
    }

    internal static void EndIfRequested()
    {
      if (!fRequested)
        return;
      fRequested = false;
      throw new OperationCanceledException("The build was stopped.");
    }

    internal static void Drop()
    {
      fRequested = false;
    }
  }
}

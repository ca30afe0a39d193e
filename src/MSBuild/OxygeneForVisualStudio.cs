/*
 * Runs builds for the buildable configuration. It notifies status callbacks at begin and end,
 * compiles on a separate STA thread, and turns the resulting build events into task-list entries.
 * The class also serves as a compiler task provider and as the BuildOptions hook, which attaches
 * registered host objects to matching MSBuild tasks and brackets builds with their BeginBuild and
 * EndBuild. mInProgress is shared between the worker thread and StopBuild.
 */
using System;
using Microsoft.Win32;
using Microsoft.VisualStudio.OLE.Interop;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

using BranoMex.Oxygene.Project;
using BranoMex.Oxygene.VisualStudio;
using BranoMex.Oxygene.VisualStudio.Utilities;
using BranoMex.Oxygene.VisualStudio.Build;
using MSBuildEngine = Microsoft.Build.BuildEngine;

namespace BranoMex.Oxygene.VisualStudio.MSBuild
{
    public partial class OxygeneForVisualStudio : CompilerTaskProvider, IVSOxygeneCompiler, BuildOptions
    {

        private bool DoBuildBegin()
        {
            // Passed by reference to each callback in turn, so every callback sees the value the
            // previous one left.
            int fContinue = 1;
            for (int i = 0; i < mStatusItems.Count; i++)
            {
                if (mStatusItems[i] != null)
                {
                    ((IVsBuildStatusCallback)mStatusItems[i]).BuildBegin(ref fContinue);
                    if (fContinue == 0)
                        return false;
                }
            }
            return true;
        }

        private void DoBuildEnd(bool fSuccess)
        {
            for (int i = 0; i < mStatusItems.Count; i++)
            {
                // Read once: the UI thread may unadvise this slot while the worker thread is here.
                IVsBuildStatusCallback callback = (IVsBuildStatusCallback)mStatusItems[i];
                if (callback != null)
                    callback.BuildEnd(fSuccess ? 1 : 0);
            }
        }

        private void DoCompile(IVsOutputWindowPane pane)
        {
            // Refreshes mProject from the configuration and computes the reference XML on the
            // calling thread before the worker starts.
            mProjectCfg.GetProject(out mProject);
            mReferenceXml = BuildHelper.GetProjectReferenceXml(mProject);
            mProject.SetActiveConfiguration(mConfiguration);
            mPane = pane;

            Thread t = new Thread(new ThreadStart(RunBuild));
            // Runs the worker in a single-threaded apartment and copies the caller's cultures so
            // the build output is formatted the same way.
            t.SetApartmentState(ApartmentState.STA);
            t.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            t.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            // Set before the worker starts, so a Stop(1) right after StartBuild waits for it.
            mInProgress = true;
            t.Start();
        }

        private void RunBuild()
        {
            bool Success = false;

            try
            {
                mProject.SetActiveConfiguration(mConfiguration);
                string XML = mProject.SaveToXML();
                BuildEvent[] events;
                // Passes null as BuildOptions, so this background build does not attach or notify
                // host objects, unlike CompileProject.
                Success = BuildHelper.BuildProject(mProject.ProjectFileName, XML, mConfiguration, mRebuild, mReferenceXml, mPane, "", out events, null);

                Results(events);
            }
            catch (Exception ex) {
                // On an exception, Results is skipped, the message goes to the pane, and Success
                // stays false.
                mPane.OutputString(string.Format("Unhandled {0} during build ({1})", ex.GetType().ToString(), ex.Message));
            }
            finally
            {
                // Runs on both success and failure, so advised callbacks always get BuildEnd for a
                // started build.
                DoBuildEnd(Success);
                // StopBuild polls this field; it is cleared only after BuildEnd has been told.
                mInProgress = false;
            }
        }

        private void Results(BuildEvent[] events)
        {
            // Earlier build tasks are removed, so the list shows only this build's events.
            ClearTasks();
            int nCount = events.Length - 1;
            for (int i = 0; i <= nCount; i++)
            {
                BuildEvent be = events[i];
                string description = string.Format("({0}) {1}", be.Error, be.Message);
                string logString = string.Format("{0}({1},{2}) : {3} : {4}\r\n",
                    be.File, be.Line + 1, be.Column, be is BuildErrorEvent ? "Error" : "Warning", description);
                // Errors become high priority, warnings normal, and any other event low.
                VSTASKPRIORITY createTaskPriority = (be is BuildErrorEvent) ? VSTASKPRIORITY.TP_HIGH : (be is BuildWarningEvent) ? VSTASKPRIORITY.TP_NORMAL : VSTASKPRIORITY.TP_LOW;
                MyTask task = new MyTask(this, MARKERTYPE.MARKER_BOOKMARK, true,
                        createTaskPriority, be.Line, be.Column, be.EndLine, be.EndColumn, description, false, be.File, null,
                        VSTASKCATEGORY.CAT_BUILDCOMPILE, 1, "oxygene.compiler.error", mProject.ProjectFileName, false);
                task.hierarchy = mHierarchy;
                this.AddTask(task);
            }
            // The task list is refreshed once, after all tasks have been added.
            RefreshTaskList();
        }

        private void DoClean(IVsOutputWindowPane pane)
        {
        }

        private bool DoCheckUpToDate()
        {
            // Uses the current active configuration rather than the name captured in Initialize.
            string config = mProjectCfg.ActiveConfigurationName;
            mProject.SetActiveConfiguration(config);
            return OxygeneCompiler.IsProjectUpToDate(mProject);
        }

        protected override String GetProviderName()
        {
            return "Oxygene Compiler Task Provider";
        }

        protected override Guid GetProviderGuid()
        {
            return GUID_COMPILER_PROVIDER;
        }

        internal void BeginHostObjectBuilds()
        {
            foreach (IVsMSBuildHostObject obj in mHostObjects.Values)
            {
                obj.BeginBuild();
            }
        }

        internal void EndHostObjectBuilds()
        {
            foreach (IVsMSBuildHostObject obj in mHostObjects.Values)
            {
                obj.EndBuild();
            }
        }

        void BuildOptions.PrepareProject(MSBuildEngine.Project project)
        {
            AttachHostObjects(project);
        }

        void BuildOptions.BeginBuild()
        {
            BeginHostObjectBuilds();
        }

        void BuildOptions.EndBuild()
        {
            EndHostObjectBuilds();
        }

        internal void AttachHostObjects(MSBuildEngine.Project project)
        {
            foreach (string key in mHostObjects.Keys)
            {
                string[] targetData = key.Split(';');
                IVsMSBuildHostObject obj = mHostObjects[key];
                foreach (MSBuildEngine.Target target in project.Targets)
                {
                    // Target names match in any letter case, but task names below use a
                    // case-sensitive compare; a key "Build;Csc" attaches to Csc tasks inside the
                    // Build target.
                    if (string.Compare(target.Name, targetData[0], true) == 0)
                    {
                        try
                        {
                            // A task is given the host object only when the object implements
                            // ITaskHost; a failed assignment leaves that task unchanged, and an
                            // exception while scanning the target ends the search for this key.
                            foreach (object task in target)
                                if (task is MSBuildEngine.BuildTask)
                                    if ((string.Compare(((MSBuildEngine.BuildTask)task).Name, targetData[1]) == 0) && (obj is Microsoft.Build.Framework.ITaskHost))
                                        try
                                        {
                                            ((MSBuildEngine.BuildTask)task).HostObject = (Microsoft.Build.Framework.ITaskHost)obj;
                                        }
                                        catch { }
                        }
                        catch { break; }
                    }
                }
            }
        }
    }
}

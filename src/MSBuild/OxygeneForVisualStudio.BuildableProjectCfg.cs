/*
 * Implements the Visual Studio buildable-configuration contract for an Oxygene project. The IDE
 * asks which operations are supported and registers status callbacks. It then starts a build,
 * clean or up-to-date check, and each of these goes through DoBuildBegin and DoBuildEnd in the
 * other part of this class. Initialize must run first, since it supplies the configuration,
 * project and hierarchy that later calls use. MSBuild host objects are created per project-type
 * GUID from the registry, cached by subkey name until CloseHostObjects, and attached to builds
 * through the BuildOptions hooks.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using System.Windows.Forms;
using System.Threading;
using System.Collections;
using System.Collections.Specialized;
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
    public partial class OxygeneForVisualStudio : IVsBuildableProjectCfg
    {
        private static readonly Guid GUID_COMPILER_PROVIDER = new Guid("{C26ABCE2-54B5-441b-8982-B7C9ACF303AE}");

        private IVsOutputWindowPane mPane;
        private string mReferenceXml;
        private bool mRebuild;
        private IOxygeneProject mProject;
        private string mConfiguration;
        private OxygeneConfiguration mProjectCfg;
        private IVsHierarchy mHierarchy;
        private bool mInProgress = false;
        private BuildEvent[] mBuildEvents = null;
        /// <summary>
        /// Keyed by the registry subkey name, in the form "Target;Task" that AttachHostObjects splits.
        /// </summary>
        private Dictionary<string, IVsMSBuildHostObject> mHostObjects = new Dictionary<string, IVsMSBuildHostObject>();
        /// <summary>
        /// Slots for advised IVsBuildStatusCallback objects; a slot's index plus one is its cookie,
        /// and unadvised slots hold null until reused.
        /// </summary>
        private ArrayList mStatusItems = new ArrayList();

        #region IVsBuildableProjectCfg Members

        public void Initialize(OxygeneConfiguration configuration, IOxygeneProject project, IVsHierarchy hierarchy)
        {
            mProjectCfg = configuration;
            // The configuration name is captured once here, and builds use this captured name;
            // DoCheckUpToDate re-reads the active name instead.
            mConfiguration = mProjectCfg.ActiveConfigurationName;
            mProject = project;
            mHierarchy = hierarchy;
        }

        public void Release()
        {
            // Shuts down the task-provider base before the project references are dropped.
            base.Shutdown();

            mProject = null;
            mProjectCfg = null;
        }

        public void LoadHostObjects(string projectTypeGuids, Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider)
        {
            // A value such as "{A};{B}" yields two GUIDs, and each is looked up under
            // Projects\{guid}\MSBuildHostObjects in the application registry root.
            string[] projectTypes = projectTypeGuids.Split(';');
            foreach (string projectType in projectTypes)
            {
                RegistryKey hostObjectsKey = FileUtils.ApplicationRegistryRoot.OpenSubKey(string.Format("Projects\\{0}\\MSBuildHostObjects", projectType));
                if (hostObjectsKey != null)
                {
                    foreach (string name in hostObjectsKey.GetSubKeyNames())
                    {
                        // When several project types register the same subkey name, the first one
                        // loaded wins and later ones are skipped.
                        if (!mHostObjects.ContainsKey(name))
                        {
                            RegistryKey hostObjectKey = hostObjectsKey.OpenSubKey(name);
                            // The subkey's default value holds the CLSID of the host object to
                            // create.
                            Guid clsid = new Guid(hostObjectKey.GetValue("").ToString());
                            hostObjectKey.Close();
                            IVsMSBuildHostObject hostObject = (IVsMSBuildHostObject)FileUtils.GetLocalInstance(clsid);
                            // Uses the hierarchy from Initialize, so Initialize must come before
                            // this call.
                            hostObject.Init(mHierarchy, serviceProvider);
                            mHostObjects.Add(name, hostObject);
                        }
                    }
                    hostObjectsKey.Close();
                }
            }
        }

        public void CloseHostObjects()
        {
            foreach (IVsMSBuildHostObject obj in mHostObjects.Values)
            {
                obj.Close();
            }
            // Clearing lets a later LoadHostObjects create fresh instances under the same names.
            mHostObjects.Clear();
        }

        public void GetAvailableItemNames(string fileName, StringCollection items)
        {
            MSBuildEngine.Engine engine = MSBuildEngine.Engine.GlobalEngine;
            MSBuildEngine.Project project = new MSBuildEngine.Project(engine);
            project.Load(fileName);
            // true.ToString() gives "True", so the project sees BuildingInsideVisualStudio as
            // "True".
            project.GlobalProperties.SetProperty("BuildingInsideVisualStudio", true.ToString());

            // Each evaluated AvailableItemName item adds its Include value to the caller's
            // collection.
            MSBuildEngine.BuildItemGroup bigItems = project.GetEvaluatedItemsByName("AvailableItemName");
            for (int i = 0; i < bigItems.Count; i++)
                items.Add(bigItems[i].Include);
        }

        public void CompileProject(string fileName, string referenceXml)
        {
            string XML = mProject.SaveToXML();
            BuildEvent[] events;
            // Builds synchronously on the calling thread without rebuild or output pane, and
            // passes this as BuildOptions so host objects are attached and bracketed; the result
            // and events are discarded.
            BuildHelper.BuildProject(mProject.ProjectFileName, XML, mConfiguration, false, referenceXml, null, "", out events, this);
        }

        public bool IsDebugLaunchDisabled(string filePath)
        {
            MSBuildEngine.Engine engine = MSBuildEngine.Engine.GlobalEngine;
            string path = System.IO.Path.GetDirectoryName(typeof(string).Assembly.Location);
            // Points BinPath at a v3.5 folder beside the runtime's own folder, e.g.
            // ...\Framework\v2.0.50727 becomes ...\Framework\v3.5. This changes the shared global
            // engine that GetAvailableItemNames also uses.
            path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), @"v3.5");

            engine.BinPath = path;

            MSBuildEngine.Project project = new MSBuildEngine.Project(engine);
            project.Load(filePath);
            MSBuildEngine.BuildProperty property = project.EvaluatedProperties["DisableDebugLaunch"];
            // Returns true only when DisableDebugLaunch evaluates to "true" in any letter case; a
            // missing property or any other value gives false.
            if (property != null)
                if (property.Value.ToLowerInvariant() == "true")
                    return true;
            return false;
        }

        public void StopBuild(bool done)
        {
            BuildCancellation.Cancel();
            // With done set, this pumps messages and sleeps in 10 ms steps until RunBuild clears
            // mInProgress, so the IDE stays responsive while it waits.
            if (done)
                while (mInProgress)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
        }

        public int AdviseBuildStatusCallback(IVsBuildStatusCallback callback, out uint cookie)
        {
            // Reuses the first free slot; e.g. with slots [cb, null] the new callback goes to
            // index 1 and gets cookie 2, so a cookie is never zero.
            for (int i = 0; i < mStatusItems.Count; i++)
            {
                if (mStatusItems[i] == null)
                {
                    cookie = (uint)i + 1;
                    mStatusItems[i] = callback;
                    return (int)NativeMethods.S_OK;
                }
            }
            // ArrayList.Add returns the new index, so an appended slot at index 3 gets cookie 4.
            cookie = (uint)(mStatusItems.Add(callback) + 1);
            return (int)NativeMethods.S_OK;
        }

        public int get_ProjectCfg(out IVsProjectCfg ppIVsProjectCfg)
        {
            ppIVsProjectCfg = mProjectCfg;
            return (int)NativeMethods.S_OK;
        }

        public int QueryStartBuild(uint grfOptions, int[] pfSupported, int[] pfReady)
        {
            if ((pfSupported != null) && (pfSupported.Length > 0))
                pfSupported[0] = 1;
            if ((pfReady != null) && (pfReady.Length > 0))
                pfReady[0] = 1;
            return (int)NativeMethods.S_OK;
        }

        public int QueryStartClean(uint grfOptions, int[] pfSupported, int[] pfReady)
        {
            if ((pfSupported != null) && (pfSupported.Length > 0))
                pfSupported[0] = 0;
            if ((pfReady != null) && (pfReady.Length > 0))
                pfReady[0] = 0;
            return (int)NativeMethods.S_OK;
        }

        public int QueryStartUpToDateCheck(uint grfOptions, int[] pfSupported, int[] pfReady)
        {
            if ((pfSupported != null) && (pfSupported.Length > 0))
                pfSupported[0] = 0;
            if ((pfReady != null) && (pfReady.Length > 0))
                pfReady[0] = 0;
            return (int)NativeMethods.S_OK;
        }

        public int QueryStatus(out int pfBuildDone)
        {
            // Always reports the build as not done; completion is signalled through BuildEnd
            // callbacks.
            pfBuildDone = 0;
            return (int)NativeMethods.S_OK;
        }

        public int StartBuild(IVsOutputWindowPane pIVsOutputWindowPane, uint options)
        {
            // If a callback cancels in BuildBegin, nothing is built and no BuildEnd is sent.
            if (DoBuildBegin())
            {
                // Stored for RunBuild, which reads it on the worker thread.
                mRebuild = (options & VSConstants.VS_BUILDABLEPROJECTCFGOPTS_REBUILD) != 0;	// Check for rebuild;
                // Returns once the worker thread starts; the worker sends BuildEnd when it
                // finishes.
                DoCompile(pIVsOutputWindowPane);
            }
            return (int)NativeMethods.S_OK;
        }

        public int StartClean(IVsOutputWindowPane pIVsOutputWindowPane, uint options)
        {
            if (DoBuildBegin())
            {
                DoClean(pIVsOutputWindowPane);
                // Clean runs synchronously and always reports success.
                DoBuildEnd(true);
            }
            return (int)NativeMethods.S_OK;
        }

        public int StartUpToDateCheck(IVsOutputWindowPane pIVsOutputWindowPane, uint options)
        {
            if (DoBuildBegin())
                DoBuildEnd(DoCheckUpToDate());
            return (int)NativeMethods.S_OK;
        }

        public int Stop(int fSync)
        {
            // A nonzero fSync makes StopBuild wait for the worker to finish.
            StopBuild(fSync != 0);
            return (int)NativeMethods.S_OK;
        }

        public int UnadviseBuildStatusCallback(uint cookie)
        {
            // Converts the cookie back to its slot index; nulling rather than removing keeps the
            // other cookies valid.
            mStatusItems[(int)cookie - 1] = null;
            return (int)NativeMethods.S_OK;
        }

        public int Wait(uint ms, int fTickWhenMessageQNotEmpty)
        {
            return (int)NativeMethods.S_OK; // Do not need to support this
        }

        #endregion
    }
}

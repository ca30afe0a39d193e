/*
 * A project configuration as the shell sees it. It holds the project and the active configuration
 * name, and owns one OxygeneForVisualStudio, so every request for the buildable configuration
 * returns that same instance. Only GetProject, ActiveConfigurationName and get_BuildableProjectCfg
 * give answers; every other IVsProjectCfg member returns E_NOTIMPL with a null, zero or empty out
 * value.
 */
using System;
using BranoMex.Oxygene.VisualStudio.MSBuild;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;

namespace BranoMex.Oxygene.Project
{
  /// <summary>
  /// A configuration of a project, as the shell sees it. Its buildable configuration is the
  /// OxygeneForVisualStudio it creates and initializes with itself, the project and the hierarchy.
  /// </summary>
  public class OxygeneConfiguration : IVsProjectCfg
  {
    private readonly IOxygeneProject fProject;
    /// <summary>
    /// The field initializer runs before the constructor body, so the object exists when Initialize
    /// is called on it.
    /// </summary>
    private readonly OxygeneForVisualStudio fBuildableCfg = new OxygeneForVisualStudio();

    public OxygeneConfiguration(IOxygeneProject project, IVsHierarchy hierarchy, string configurationName)
    {
      fProject = project;
      // This is set before Initialize, so the name is already readable there; it may be null, as
      // Program passes null for commands other than build and compile.
      ActiveConfigurationName = configurationName;
      fBuildableCfg.Initialize(this, project, hierarchy);
    }

    public string ActiveConfigurationName { get; private set; }

    public void GetProject(out IOxygeneProject project)
    {
      project = fProject;
    }

    /// <summary>
    /// Always succeeds and never creates a new object.
    /// </summary>
    public int get_BuildableProjectCfg(out IVsBuildableProjectCfg ppIVsBuildableProjectCfg)
    {
      ppIVsBuildableProjectCfg = fBuildableCfg;
      return VSConstants.S_OK;
    }

    public int get_DisplayName(out string pbstrDisplayName) { pbstrDisplayName = null; return VSConstants.E_NOTIMPL; }
    public int get_IsDebugOnly(out int pfIsDebugOnly) { pfIsDebugOnly = 0; return VSConstants.E_NOTIMPL; }
    public int get_IsReleaseOnly(out int pfIsReleaseOnly) { pfIsReleaseOnly = 0; return VSConstants.E_NOTIMPL; }
    public int EnumOutputs(out IVsEnumOutputs ppIVsEnumOutputs) { ppIVsEnumOutputs = null; return VSConstants.E_NOTIMPL; }
    public int OpenOutput(string szOutputCanonicalName, out IVsOutput ppIVsOutput) { ppIVsOutput = null; return VSConstants.E_NOTIMPL; }
    public int get_ProjectCfgProvider(out IVsProjectCfgProvider ppIVsProjectCfgProvider) { ppIVsProjectCfgProvider = null; return VSConstants.E_NOTIMPL; }
    public int get_CanonicalName(out string pbstrCanonicalName) { pbstrCanonicalName = null; return VSConstants.E_NOTIMPL; }
    public int get_Platform(out Guid pguidPlatform) { pguidPlatform = Guid.Empty; return VSConstants.E_NOTIMPL; }
    public int get_IsPackaged(out int pfIsPackaged) { pfIsPackaged = 0; return VSConstants.E_NOTIMPL; }
    public int get_IsSpecifyingOutputSupported(out int pfIsSpecifyingOutputSupported) { pfIsSpecifyingOutputSupported = 0; return VSConstants.E_NOTIMPL; }
    public int get_TargetCodePage(out uint puiTargetCodePage) { puiTargetCodePage = 0; return VSConstants.E_NOTIMPL; }
    public int get_UpdateSequenceNumber(ULARGE_INTEGER[] puliUSN) { return VSConstants.E_NOTIMPL; }
    public int get_RootURL(out string pbstrRootURL) { pbstrRootURL = null; return VSConstants.E_NOTIMPL; }
  }
}

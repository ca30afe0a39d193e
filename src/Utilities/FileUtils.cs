using System;
using System.IO;
using System.Reflection;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;

namespace BranoMex.Oxygene.VisualStudio.Utilities
{
  public static class FileUtils
  {
    private const string RegistryRoot = @"Software\Microsoft\VisualStudio\9.0";
    private static RegistryKey fApplicationRegistryRoot, fUserRegistryRoot;

    /// <summary>The Visual Studio 2008 hive of the machine, opened once and kept open.</summary>
    public static RegistryKey ApplicationRegistryRoot
    {
      get { return fApplicationRegistryRoot ?? (fApplicationRegistryRoot = Registry.LocalMachine.OpenSubKey(RegistryRoot)); }
    }

    /// <summary>The Visual Studio 2008 hive of the user, opened once and kept open.</summary>
    public static RegistryKey UserRegistryRoot
    {
      get { return fUserRegistryRoot ?? (fUserRegistryRoot = Registry.CurrentUser.OpenSubKey(RegistryRoot)); }
    }

    /// <summary>Creates, in this process, the loaded class whose Guid attribute is clsid.</summary>
    public static object GetLocalInstance(Guid clsid)
    {
      foreach (Assembly lAssembly in AppDomain.CurrentDomain.GetAssemblies())
      {
        Type[] lTypes;
        try { lTypes = lAssembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { lTypes = e.Types; }
        foreach (Type lType in lTypes)
          if (lType != null && lType.IsClass && Attribute.IsDefined(lType, typeof(System.Runtime.InteropServices.GuidAttribute)) && lType.GUID == clsid)
            return Activator.CreateInstance(lType);
      }
      return null;
    }

    /// <summary>fileName relative to the folder basePath, e.g. "..\Other\Other.oxygene".</summary>
    public static string MakeRelativeFileName(string basePath, string fileName)
    {
      Uri lBase = new Uri(basePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
      return Uri.UnescapeDataString(lBase.MakeRelativeUri(new Uri(fileName)).ToString()).Replace('/', Path.DirectorySeparatorChar);
    }

    public static void OpenFile(string fileName)
    {
      OpenFrame(fileName).Show();
    }

    /// <summary>The window frame of the document, opened through the shell's open-document service.</summary>
    internal static IVsWindowFrame OpenFrame(string fileName)
    {
      IVsUIShellOpenDocument lService = (IVsUIShellOpenDocument)Package.GetGlobalService(typeof(SVsUIShellOpenDocument));
      Guid lView = VSConstants.LOGVIEWID_Code;
      Microsoft.VisualStudio.OLE.Interop.IServiceProvider lProvider;
      IVsUIHierarchy lHierarchy;
      uint lItemId;
      IVsWindowFrame lFrame;
      ErrorHandler.ThrowOnFailure(lService.OpenDocumentViaProject(fileName, ref lView, out lProvider, out lHierarchy, out lItemId, out lFrame));
      return lFrame;
    }
  }
}

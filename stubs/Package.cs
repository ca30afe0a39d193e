// Stand-in for Visual Studio's Microsoft.VisualStudio.Shell.Package (its assembly needs WPF, which
// Mono lacks): only GetGlobalService, answering the services the stand-in shell registered.
using System;
using System.Collections.Generic;

namespace Microsoft.VisualStudio.Shell
{
  public static class Package
  {
    public static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

    public static object GetGlobalService(Type serviceType)
    {
      object lService;
      Services.TryGetValue(serviceType, out lService);
      return lService;
    }
  }
}

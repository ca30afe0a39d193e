// Stand-in for Visual Studio's web designer interface IVsCodeBehindEventBinding (its assembly is not
// served), written from the members that CodeBehindEventBinding implements.
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Web.Application
{
  public interface IVsCodeBehindEventBinding
  {
    int Initialize(Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider, IVsHierarchy hierarchy);
    int Close();
    int IsStaticEventBindingSupported(string fileMoniker, string tagName, string codeBehindFile, string className, out bool supported);
    int GetStaticEventBinding(string fileMoniker, string tagName, string codeBehindFile, string className, string memberName, string eventName, out string handlerName);
    int AddStaticEventBinding(string fileMoniker, string tagName, string codeBehindFile, string className, string objectTypeName, string memberName, string eventName, string handlerName);
    int RemoveStaticEventBinding(string fileMoniker, string tagName, string codeBehindFile, string className, string memberName, string eventName, string handlerName);
    int CreateUniqueEventHandlerName(string fileMoniker, string tagName, string codeBehindFile, string className, string memberName, string eventName, out string handlerName);
    int IsExistingEventHandler(string fileMoniker, string tagName, string codeBehindFile, string className, string objectTypeName, string eventName, string handlerName, out bool isExistingHandler);
    int GetCompatibleEventHandlers(string fileMoniker, string tagName, string codeBehindFile, string className, string objectTypeName, string eventName, out string[] compatibleEventHandlers);
    int CreateEventHandler(string fileMoniker, string tagName, string codeBehindFile, string className, string objectTypeName, string eventName, string handlerName);
    int ShowEventHandler(string fileMoniker, string tagName, string codeBehindFile, string className, string objectTypeName, string eventName, string handlerName);
  }
}

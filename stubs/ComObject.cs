// Stand-in for the COM objects of Visual Studio's shell: an object that answers the interfaces it
// is made with, each call going to the member of that name in its table. Any other member throws
// NotImplementedException.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Stubs
{
  /// <summary>A member of a stand-in object; out and ref arguments are set in args.</summary>
  public delegate object Member(object[] args);

  public class ComObject : RealProxy, IRemotingTypeInfo
  {
    private readonly Type[] fTypes;
    private readonly Dictionary<string, Member> fMembers;
    private readonly object fTag;

    private ComObject(object tag, Dictionary<string, Member> members, Type[] types) : base(types[0])
    {
      fTag = tag;
      fMembers = members;
      fTypes = types;
    }

    public static object Create(object tag, Dictionary<string, Member> members, params Type[] types)
    {
      return new ComObject(tag, members, types).GetTransparentProxy();
    }

    /// <summary>What a stand-in object stands for, such as the file of a text buffer.</summary>
    public static object TagOf(object stub)
    {
      return ((ComObject)RemotingServices.GetRealProxy(stub)).fTag;
    }

    public string TypeName { get; set; }

    public bool CanCastTo(Type fromType, object o)
    {
      return Array.Exists(fTypes, t => fromType.IsAssignableFrom(t));
    }

    public override IMessage Invoke(IMessage msg)
    {
      IMethodCallMessage lCall = (IMethodCallMessage)msg;
      Member lMember;
      if (!fMembers.TryGetValue(lCall.MethodName, out lMember))
        return new ReturnMessage(new NotImplementedException(lCall.MethodName), lCall);
      object[] lArgs = lCall.Args;
      object lResult = lMember(lArgs);
      Type lType = ((MethodInfo)lCall.MethodBase).ReturnType;
      if (lResult == null && lType.IsValueType && lType != typeof(void))
        lResult = Activator.CreateInstance(lType);
      return new ReturnMessage(lResult, lArgs, lArgs.Length, lCall.LogicalCallContext, lCall);
    }
  }
}

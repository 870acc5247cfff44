// Stand-in of the licence runtime (Microsoft.Licensing). No licence is available here: every
// licensed call is refused.
using System;

namespace Microsoft.Licensing
{
    public static class SLMRuntime
    {
        public static object ExecuteMethod(object instance, string methodId, string tag, object[] args, Type[] genericArgs, Type[] parameterTypes)
        {
            throw new InvalidOperationException("No licence is available for method " + methodId + ".");
        }
    }
}

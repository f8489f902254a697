// Stand-in for SharpDevelop's ICSharpCode.Core logging, which no registry serves here:
// only the member this library calls, writing each message as one line to standard error.
using System;

namespace ICSharpCode.Core
{
    public static class LoggingService
    {
        public static void Error(object message)
        {
            Console.Error.WriteLine(message);
        }
    }
}

using System;
using ExcelWsSession;

namespace Example
{
    class Program
    {
        // Does Excel's part: Example.exe NETID PASSWORD URL [ACTOR]
        static void Main(string[] args)
        {
            // A fourth argument becomes the actor; otherwise null is passed.
            Console.WriteLine(new Authenticator().AuthHeader(args[0], args[1], args[2], args.Length > 3 ? args[3] : null));
        }
    }
}

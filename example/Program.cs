using System;

namespace PELSATOR
{
    /// <summary>
    /// Does the installer's part: calls the bridge once to run a step, then again to fetch the
    /// new variables. Arguments: the variables (NAME,value,...) and the state.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: MCBridgeExample.exe NAME,value,NAME,value... \"state STEP\"");
                return 2;
            }

            int returnVal = 0;
            string newVariables = "";
            // Callback 0: no progress reporting. The installer's callback is a 32-bit function
            // pointer in an int, which a 64-bit process cannot hand over.
            int result = new RunTime().RunTimeExecute(0, args[0], args[1], 0, ref returnVal, ref newVariables, true);
            Console.WriteLine("First call returned {0}, returnVal {1}", result, returnVal);

            result = new RunTime().RunTimeExecute(0, args[0], args[1], 0, ref returnVal, ref newVariables, false);
            Console.WriteLine("Second call returned {0}, returnVal {1}", result, returnVal);
            Console.WriteLine(newVariables);
            return 0;
        }
    }
}

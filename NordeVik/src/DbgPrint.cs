using System;

namespace Dbg_Print
{
    /// <summary>
    /// Debug output on the console.
    /// </summary>
    public class DbgPrint
    {
        static string LastIdleMsg = "";
        static int IdleCount;

        public static void Msg(string Message)
        {
            if (IdleCount > 0)
            {
                Console.WriteLine();
                IdleCount = 0;
                LastIdleMsg = "";
            }
            Console.WriteLine(Message);
        }

        /// <summary>
        /// Shows a status that is polled over and over on one console line, with how many times in
        /// a row the same status came.
        /// </summary>
        public static void IdleMsgWithIdleCount(string Message)
        {
            if (Message == LastIdleMsg)
            {
                IdleCount++;
            }
            else
            {
                if (IdleCount > 0)
                {
                    Console.WriteLine();
                }
                LastIdleMsg = Message;
                IdleCount = 1;
            }
            Console.Write("\r" + Message + " (" + IdleCount + ")");
        }
    }
}

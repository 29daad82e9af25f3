/*
 * Runs each action on a new background thread, with one static lock shared by all callers so
 * actions never overlap.
 */
using System;
using System.Threading;

namespace Intel.SCSUICommons.Operations
{
    public class SequenceBackgroundWorker
    {
        static object mutex = new object();

        public static void DoSequenceWork(Action execute)
        {
            // Background threads do not keep the process alive, so unfinished work can end at
            // exit.
            new System.Threading.Thread((x) =>
            {
                lock (mutex)
                {
                    execute();
                }
            }) { IsBackground = true }.Start();
        }
    }
}

/*
 * Runs a task of a chosen number of half-second steps through a ProgressDialog from the console,
 * then prints the dialog's final Text, or the type and message of any exception Run lets out.
 */
namespace Package.SQLPackage5
{
    using System;
    using System.Threading;

    // The caller's part: a task of a number of steps, run through the progress dialog.
    internal class StepExecutor : IProgressExecutor
    {
        private int m_Steps;
        /// <summary>
        /// Read by the step loop on each pass; volatile so a write made on another thread is seen
        /// there.
        /// </summary>
        private volatile bool m_Cancelled;

        public event ProgressStatusEventHandler Status;

        public StepExecutor(int steps)
        {
            m_Steps = steps;
        }

        public void CancelExecution()
        {
            m_Cancelled = true;
        }

        public void Execute()
        {
            for (int i = 1; i <= m_Steps; i++)
            {
                // Cancellation is checked only before a step, so a step already sleeping finishes
                // first.
                if (m_Cancelled)
                    throw new ProgressCancelException("Cancelled at step " + i);

                Thread.Sleep(500);

                if (Status != null)
                    Status(this, new ProgressStatusEventArgs("Step " + i + " of " + m_Steps + " done", i * 100 / m_Steps));
            }
        }
    }

    internal class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // A first argument that is not a number throws FormatException here, before the try,
            // so the catch below does not print it.
            int steps = (args.Length > 0) ? Int32.Parse(args[0]) : 10;
            ProgressDialog dialog = new ProgressDialog(true);

            try
            {
                dialog.Run(new StepExecutor(steps));
                Console.WriteLine(dialog.Text);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.GetType().Name + ": " + e.Message);
            }
        }
    }
}

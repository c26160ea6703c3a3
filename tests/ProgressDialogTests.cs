/*
 * Drives ProgressDialog with a scripted executor whose step count, step time, pause point and
 * final failure each test chooses. Each test hooks form events and named child controls before
 * calling Run, then asserts on what the hooks recorded and on the dialog's final Text and
 * ExecutorException. NewDialog shortens the delay before the dialog appears and its minimum
 * visible time. ContinueWhen, tied to Loaded, holds the task after its first step until the dialog
 * has loaded, so checks on the visible dialog cannot race a task that has already finished.
 */
namespace Package.SQLPackage5
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;
    using Xunit;

    // A task of a number of steps that waits for ContinueWhen, if given, after its first step;
    // it stops at the next step once cancelled, and may fail at its end.
    internal class StepExecutor : IProgressExecutor
    {
        public int Steps = 4;
        public int StepTime = 100;
        public Exception Failure;
        public WaitHandle ContinueWhen;
        /// <summary>
        /// Volatile because the step loop reads the flag on each pass while CancelExecution may
        /// write it from elsewhere.
        /// </summary>
        public volatile bool CancelCalled;

        public event ProgressStatusEventHandler Status;

        public void CancelExecution()
        {
            CancelCalled = true;
        }

        public void Execute()
        {
            for (int i = 1; i <= Steps; i++)
            {
                // The check comes before each step, so a 100-step task ends one step after
                // cancelling rather than running out its full time.
                if (CancelCalled)
                    throw new ProgressCancelException();

                Thread.Sleep(StepTime);

                if (Status != null)
                    Status(this, new ProgressStatusEventArgs("Step " + i, i * 100 / Steps));

                // The pause comes after the first step's Status, so the dialog already holds 25
                // percent while the task waits for it to load.
                if ((i == 1) && (ContinueWhen != null))
                    ContinueWhen.WaitOne();
            }

            // Raised only after all steps have run; with Steps at 0 it is raised at once.
            if (Failure != null)
                throw Failure;
        }
    }

    public class ProgressDialogTests
    {
        private static ProgressDialog NewDialog(bool singleExecution)
        {
            ProgressDialog dialog = new ProgressDialog(singleExecution);
            dialog.MaximumTimeWithoutDialog = 100;
            dialog.MinimumTimeDialogIsShown = 200;
            return dialog;
        }

        private static WaitHandle Loaded(Form dialog)
        {
            ManualResetEvent loaded = new ManualResetEvent(false);
            // A ManualResetEvent stays set, so a WaitOne called after Load has fired returns at
            // once.
            dialog.Load += delegate { loaded.Set(); };
            return loaded;
        }

        private static List<string> Texts(Control control)
        {
            List<string> texts = new List<string>();
            // Records every Text change in order, so texts overwritten before Run returns can
            // still be asserted.
            control.TextChanged += delegate { texts.Add(control.Text); };
            return texts;
        }

        [Fact]
        public void ShortTaskShowsNoDialog()
        {
            // Keeps the default timings; a single 10-step task is expected to end before the
            // dialog is due, so Load never fires.
            ProgressDialog dialog = new ProgressDialog(true);
            bool loaded = false;
            dialog.Load += delegate { loaded = true; };

            dialog.Run(new StepExecutor { Steps = 1, StepTime = 10 });

            Assert.False(loaded);
            Assert.Null(dialog.ExecutorException);
        }

        [Fact]
        public void LongTaskShowsProgressAndSucceeds()
        {
            ProgressDialog dialog = NewDialog(true);
            dialog.MaximumTimeWithoutDialog = 300;
            dialog.MinimumTimeDialogIsShown = 800;
            dialog.ProgressText = "Working: {0} percent";
            List<string> titles = Texts(dialog);
            List<string> messages = Texts(dialog.Controls["labelMessage"]);
            List<string> times = Texts(dialog.Controls["labelTime"]);
            Stopwatch shown = new Stopwatch();
            dialog.Load += delegate { shown.Start(); };
            dialog.Closed += delegate { shown.Stop(); };

            dialog.Run(new StepExecutor { ContinueWhen = Loaded(dialog) });

            Assert.Contains("Working: 50 percent", titles);
            Assert.Contains("Step 1", messages);
            Assert.Contains(times, t => t.StartsWith("Estimated time left"));
            Assert.Equal(dialog.SucceededText, dialog.Text);
            Assert.Equal(100, ((ProgressBar)dialog.Controls["progressBar1"]).Value);
            // The stopwatch runs from Load to Closed, and the bound sits 100 below
            // MinimumTimeDialogIsShown.
            Assert.True(shown.ElapsedMilliseconds >= 700, "shown for " + shown.ElapsedMilliseconds + " ms");
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CancelButtonOrClosingCancelsTask(bool byButton)
        {
            ProgressDialog dialog = NewDialog(true);
            StepExecutor executor = new StepExecutor { Steps = 100, StepTime = 50 };
            // Null until the first Closing, so only that first event's Cancel value is kept.
            bool? closeRefused = null;
            dialog.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e)
            {
                if (closeRefused == null)
                    closeRefused = e.Cancel;
            };
            dialog.Shown += delegate
            {
                if (byButton)
                    dialog.BeginInvoke(new MethodInvoker(((Button)dialog.Controls["buttonCancel"]).PerformClick));
                else
                    dialog.BeginInvoke(new MethodInvoker(dialog.Close));
            };

            Assert.Throws<ProgressCancelException>(() => dialog.Run(executor));

            Assert.True(executor.CancelCalled);
            Assert.Equal(dialog.CancelledText, dialog.Text);
            // Closing the window is expected to be refused at first; with the button, the first
            // Closing, if there is one, is not cancelled.
            Assert.Equal(!byButton, closeRefused == true);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FailureIsRethrown(bool dialogShown)
        {
            ProgressDialog dialog = NewDialog(true);
            // Three 100-step ticks outlast MaximumTimeWithoutDialog of 100, so the dialog appears;
            // zero steps fail before it is due, so AbortedText is checked only in the first case.
            StepExecutor executor = new StepExecutor { Steps = dialogShown ? 3 : 0, Failure = new InvalidOperationException("broken") };

            Exception thrown = Record.Exception(() => dialog.Run(executor));

            Assert.Same(executor.Failure, thrown);
            Assert.Same(executor.Failure, dialog.ExecutorException);
            if (dialogShown)
                Assert.Equal(dialog.AbortedText, dialog.Text);
        }

        [Fact]
        public void ReusedDialogRunsAgainInItsPlace()
        {
            ProgressDialog dialog = NewDialog(false);
            List<Point> locations = new List<Point>();
            dialog.Shown += delegate
            {
                locations.Add(dialog.Location);
                // Only the first Shown moves the dialog; the second and third recorded Shown
                // events must find it still at that point.
                if (locations.Count == 1)
                    dialog.Location = new Point(40, 30);
            };

            // The first task ends after the dialog is due but before it loads.
            EventHandler slowLoad = delegate { Thread.Sleep(300); };
            dialog.HandleCreated += slowLoad;
            dialog.Run(new StepExecutor { Steps = 1, StepTime = 150 });
            // Removed before the loop, so later runs load without the delay.
            dialog.HandleCreated -= slowLoad;

            // Each loop task takes 4 × 100, well past the 100 allowed without a dialog, so every
            // run shows it.
            for (int run = 0; run < 3; run++)
            {
                StepExecutor executor = new StepExecutor();
                dialog.Run(executor);

                Assert.False(executor.CancelCalled);
                Assert.Equal(dialog.SucceededText, dialog.Text);
            }

            Assert.Equal(new Point[] { new Point(40, 30), new Point(40, 30) }, locations.GetRange(1, 2));
        }

        [Fact]
        public void CustomTextsImageAndIconAreShown()
        {
            ProgressDialog dialog = NewDialog(true);
            dialog.StartedText = "Copying tables";
            dialog.ImageText = "Database copy";
            dialog.Image = new Bitmap(32, 32);
            dialog.ProgressDialogIcon = new Icon(SystemIcons.Information, 16, 16);
            List<string> titles = Texts(dialog);
            string imageText = null;
            Image image = null;
            Icon icon = null;
            dialog.Load += delegate
            {
                imageText = dialog.Controls["labelImage"].Text;
                image = ((PictureBox)dialog.Controls["pictureBox1"]).Image;
                icon = dialog.Icon;
            };

            dialog.Run(new StepExecutor { ContinueWhen = Loaded(dialog) });

            Assert.Contains("Copying tables", titles);
            Assert.Equal("Database copy", imageText);
            // Same asserts the Load handler saw the very Bitmap and Icon objects that were
            // assigned, not copies.
            Assert.Same(dialog.Image, image);
            Assert.Same(dialog.ProgressDialogIcon, icon);
        }

        [Fact]
        public void F1RaisesKeyF1()
        {
            // The Win32 key-down message number.
            const int WM_KEYDOWN = 0x0100;
            ProgressDialog dialog = NewDialog(true);
            List<Keys> raised = new List<Keys>();
            // Marks the key handled, and the test expects PreProcessMessage to return true for F1.
            dialog.KeyF1 += delegate(object sender, KeyEventArgs e) { raised.Add(e.KeyCode); e.Handled = true; };
            bool f1Handled = false;
            dialog.Shown += delegate
            {
                Message f1 = Message.Create(dialog.Handle, WM_KEYDOWN, (IntPtr)Keys.F1, IntPtr.Zero);
                Message f2 = Message.Create(dialog.Handle, WM_KEYDOWN, (IntPtr)Keys.F2, IntPtr.Zero);
                f1Handled = dialog.PreProcessMessage(ref f1);
                // F2 goes through the same path, so Single proves that only F1 raised KeyF1.
                dialog.PreProcessMessage(ref f2);
            };

            dialog.Run(new StepExecutor { ContinueWhen = Loaded(dialog) });

            Assert.True(f1Handled);
            Assert.Equal(Keys.F1, Assert.Single(raised));
        }
    }
}

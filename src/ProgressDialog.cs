/*
 * Runs an IProgressExecutor's Execute on a background thread through an asynchronous delegate, and
 * shows a modal progress dialog only if the work has not finished within MaximumTimeWithoutDialog
 * milliseconds. The executor's Status events reach Update on the worker thread. Update caches the
 * last message and, once the form has loaded, marshals it to UpdatePriv with Invoke. Finished, the
 * async callback, stores any exception, sets m_FinishedEvent and closes the dialog through
 * FinishedPriv. m_Finished and m_DialogLoaded are checked and set under lock(this) in Finished and
 * ProgressDialog_Load, so completion just before or after Load is handled once. Run rethrows the
 * executor's exception to its caller.
 */
namespace Package.SQLPackage5
{
    using System;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;
    using System.ComponentModel;
    
    /// <summary>
    /// Signature shared by the executor's Status event and by the marshalled call to UpdatePriv in
    /// Update.
    /// </summary>
    internal delegate void ProgressStatusEventHandler(object sender, ProgressStatusEventArgs e);
    
    internal class ProgressDialog : Form
    {
        private PictureBox pictureBox1;
        private Label labelTime;
        private ProgressBar progressBar1;
        private Label labelMessage;
        private Button buttonCancel;
        private Label labelImage;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Milliseconds Run waits on m_FinishedEvent before showing the dialog; work that finishes
        /// sooner never shows it.
        /// </summary>
        private int m_MaximumTimeWithoutDialog = 2000;
        /// <summary>
        /// Milliseconds, counted from Load, that FinishedPriv keeps a loaded dialog open before
        /// closing it.
        /// </summary>
        private int m_MinimumTimeDialogIsShown = 1000;
        private string m_ImageText = String.Empty;
        /// <summary>
        /// Composite format for the title; UpdatePriv passes the percentage as {0}.
        /// </summary>
        private string m_ProgressText = "{0}% completed";
        private string m_CancellingText = "Canceling execution";
        private string m_StartedText = "Execution started";
        private string m_CancelledText = "Execution cancelled";
        private string m_AbortedText = "Execution aborted";
        private string m_SucceededText = "Execution succeeded";

        public ProgressDialog(bool singleExecution)
        {
            InitializeComponent();

            m_SingleExecution = singleExecution;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ProgressDialog));
            pictureBox1 = new PictureBox();
            labelTime = new Label();
            progressBar1 = new ProgressBar();
            labelMessage = new Label();
            buttonCancel = new Button();
            labelImage = new Label();
            SuspendLayout();
            pictureBox1.Image = (Image)(resources.GetObject("pictureBox1.Image"));
            pictureBox1.Location = new Point(16, 8);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(48, 48);
            pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox1.TabIndex = 9;
            pictureBox1.TabStop = false;
            labelTime.FlatStyle = FlatStyle.System;
            labelTime.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            labelTime.Location = new Point(8, 160);
            labelTime.Name = "labelTime";
            labelTime.Size = new Size(360, 16);
            labelTime.TabIndex = 8;
            progressBar1.Location = new Point(8, 128);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new Size(360, 15);
            progressBar1.TabIndex = 7;
            labelMessage.FlatStyle = FlatStyle.System;
            labelMessage.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            labelMessage.Location = new Point(8, 64);
            labelMessage.Name = "labelMessage";
            labelMessage.Size = new Size(360, 56);
            labelMessage.TabIndex = 6;
            labelMessage.TextAlign = ContentAlignment.MiddleLeft;
            buttonCancel.Location = new Point(288, 184);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(80, 24);
            buttonCancel.TabIndex = 10;
            buttonCancel.Text = "&Cancel";
            buttonCancel.Click += new System.EventHandler(buttonCancel_Click);
            labelImage.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            labelImage.Location = new Point(72, 24);
            labelImage.Name = "labelImage";
            labelImage.Size = new Size(296, 32);
            labelImage.TabIndex = 11;
            labelImage.TextAlign = ContentAlignment.MiddleCenter;
            AutoScaleBaseSize = new Size(5, 14);
            ClientSize = new Size(378, 216);
            Controls.Add(labelImage);
            Controls.Add(buttonCancel);
            Controls.Add(pictureBox1);
            Controls.Add(labelTime);
            Controls.Add(progressBar1);
            Controls.Add(labelMessage);
            Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = (Icon)(resources.GetObject("$this.Icon"));
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ProgressDialog";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Progress Dialog";
            Closing += new System.ComponentModel.CancelEventHandler(ProgressDialog_Closing);
            Load += new System.EventHandler(ProgressDialog_Load);
            ResumeLayout(false);

        }

        /// <summary>
        /// Async callback that runs on the worker thread when Execute returns. Both this method and
        /// Load take lock(this). Either Load sees m_Finished and schedules FinishedPriv itself, or
        /// this method sees m_DialogLoaded and invokes it. Either way the dialog is closed once the
        /// work is done, whatever the timing.
        /// </summary>
        private void Finished(IAsyncResult ar)
        {
            // The cast recovers the delegate that BeginInvoke was called on, which EndInvoke
            // needs; EndInvoke rethrows whatever Execute threw.
            MethodInvoker mi = (MethodInvoker)((System.Runtime.Remoting.Messaging.AsyncResult)ar).AsyncDelegate;

            try
            {
                mi.EndInvoke(ar);
            }
            catch (Exception e)
            {
                m_ExecutorException = e;
            }
            finally
            {
                lock(this)
                {
                    m_Finished = true;
                    // Releases Run's timed wait early when the work ends before the dialog would
                    // be shown.
                    m_FinishedEvent.Set();

                    // Invoke blocks the worker until FinishedPriv, including its minimum display
                    // wait, has run on the UI thread.
                    if (m_DialogLoaded)
                        Invoke(new MethodInvoker(FinishedPriv));
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. It sets the final title from the outcome, disables Cancel, and
        /// closes the form once the minimum display time has passed.
        /// </summary>
        private void FinishedPriv()
        {
            if (m_ExecutorException == null)
            {
                // Forces the bar to 100%; the empty, non-null message also blanks labelMessage.
                UpdatePriv(this, new ProgressStatusEventArgs(String.Empty, 100));
                Text = m_SucceededText;
            }
            else if (m_ExecutorException is ProgressCancelException)
            {
                Text = m_CancelledText;
            }
            else
            {
                Text = m_AbortedText;
            }

            buttonCancel.Enabled = false;

            if (m_DialogLoaded)
            {
                const int step = 100;

                while (true)
                {
                    // Milliseconds of display time still owed. For example, a minimum of 1000 with
                    // the dialog open 350 ms gives dt 650. The loop continues while dt exceeds
                    // 100, pumping messages and sleeping 100 ms each pass, so about six passes run
                    // before closing.
                    int dt = (int)(((new TimeSpan(m_MinimumTimeDialogIsShown * TimeSpan.TicksPerMillisecond)) -
                        (DateTime.Now - m_StartDialogTime)).Ticks / TimeSpan.TicksPerMillisecond);

                    if (dt - step <= 0)
                        break;

                    // Keeps the dialog painting while the UI thread is held inside this call.
                    ProcessAllMessages();
                    Thread.Sleep(step);
                }
            }

            // m_Finished is already true, so the Closing handler lets this close through.
            Close();
        }

        private const int WM_PAINT = 0x0000000F;

        /// <summary>
        /// Mirrors the Win32 MSG structure, with each field as a 32-bit int, for the PeekMessage
        /// calls below.
        /// </summary>
        private struct MSG
        {
            public int hwnd;
            public int message;
            public int wParam;
            public int lParam;
            public int time;
            public int x;
            public int y;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PeekMessage(ref MSG lpMsg, int hWnd, int wMsgFilterMin, int wMsgFilterMax, int
            wRemoveMsg);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref MSG lpMsg);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DispatchMessage(ref MSG lpMsg);

        public int MaximumTimeWithoutDialog
        {
            get
            {
                return m_MaximumTimeWithoutDialog;
            }

            set
            {
                m_MaximumTimeWithoutDialog = value;
            }
        }

        public int MinimumTimeDialogIsShown
        {
            get
            {
                return m_MinimumTimeDialogIsShown;
            }

            set
            {
                m_MinimumTimeDialogIsShown = value;
            }
        }

        public string ProgressText
        {
            get
            {
                return m_ProgressText;
            }

            set
            {
                m_ProgressText = value;
            }
        }

        public string CancellingText
        {
            get
            {
                return m_CancellingText;
            }

            set
            {
                m_CancellingText = value;
            }
        }

        public string StartedText
        {
            get
            {
                return m_StartedText;
            }

            set
            {
                m_StartedText = value;
            }
        }

        public string CancelledText
        {
            get
            {
                return m_CancelledText;
            }

            set
            {
                m_CancelledText = value;
            }
        }

        public string AbortedText
        {
            get
            {
                return m_AbortedText;
            }

            set
            {
                m_AbortedText = value;
            }
        }

        public string SucceededText
        {
            get
            {
                return m_SucceededText;
            }

            set
            {
                m_SucceededText = value;
            }
        }

        public string ImageText
        {
            get
            {
                return m_ImageText;
            }

            set
            {
                m_ImageText = value;
            }
        }

        /// <summary>
        /// Exception captured from Execute during the last Run, or null after success.
        /// </summary>
        public System.Exception ExecutorException
        {
            get
            {
                return m_ExecutorException;
            }
        }

        /// <summary>
        /// When not null, replaces the picture box image at Load.
        /// </summary>
        public System.Drawing.Image Image
        {
            get
            {
                return m_Image;
            }

            set
            {
                m_Image = value;
            }
        }

        /// <summary>
        /// When not null, replaces the form icon at Load.
        /// </summary>
        public System.Drawing.Icon ProgressDialogIcon
        {
            get
            {
                return m_ProgressDialogIcon;
            }

            set
            {
                m_ProgressDialogIcon = value;
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            Cancel();
        }

        /// <summary>
        /// Only requests a stop. The dialog stays open until Execute returns and Finished closes
        /// it.
        /// </summary>
        private void Cancel()
        {
            Cursor.Current = Cursors.WaitCursor;

            m_ProgressExecutor.CancelExecution();
            Text = m_CancellingText;
            buttonCancel.Enabled = false;
        }

        /// <summary>
        /// While work is running, a close attempt becomes a cancel request and the close is vetoed.
        /// The close that FinishedPriv issues after completion proceeds.
        /// </summary>
        private void ProgressDialog_Closing(object sender, CancelEventArgs e)
        {
            if (!IsExecutionFinished())
            {
                Cancel();

                e.Cancel = true;
            }
        }

        /// <summary>
        /// Handler for the executor's Status event, raised on the worker thread. Only non-empty
        /// messages are cached, under lock(pictureBox1), so Load can replay the latest status sent
        /// before the form existed. Once the form has loaded, Invoke blocks the worker until the UI
        /// thread has applied the update.
        /// </summary>
        private void Update(object sender, ProgressStatusEventArgs e)
        {
            if ((e != null) && (e.Message != null) && (e.Message != String.Empty))
            {
                lock(pictureBox1)
                {
                    m_LastStatusSender = sender;
                    m_LastStatusArgs = e;
                }
            }

            if (m_DialogLoaded)
            {
                ProgressStatusEventHandler eh = new ProgressStatusEventHandler(UpdatePriv);

                Invoke(eh, new object[] {sender, e});
            }
        }

        private void UpdatePriv(object sender, ProgressStatusEventArgs e)
        {
            if (!Enabled)
                return;

            String msg = e.Message;
            int percentage = e.Percentage;

            if (msg != null)
            {
                labelMessage.Text = msg;
            }

            // A percentage of -1, the default when only a message is given, or 0 leaves the bar
            // and the estimate untouched; the check also keeps the division below from dividing by
            // zero.
            if ((percentage > 0) && (percentage <= 100))
            {
                Text = String.Format(m_ProgressText, percentage);
                progressBar1.Value = percentage;

                long dt = (DateTime.Now - m_StartExecutionTime).Ticks;

                // Linear extrapolation: elapsed time multiplied by the share remaining, divided by
                // the share done. For example, 25% done after 30 s gives 30*75/25 = 90 s left.
                long ticksLeft = ((100 - percentage) * dt) / percentage;

                // Adds one second before formatting, so 90 s left shows as 00:01:31.
                TimeSpan ts = new TimeSpan(ticksLeft + TimeSpan.TicksPerSecond);

                labelTime.Text = String.Format("Estimated time left {0:D2}:{1:D2}:{2:D2}", ts.Hours, ts.Minutes, ts.Seconds);
            }
        }

        private bool IsExecutionFinished()
        {
            return m_Finished;
        }

        private void ProgressDialog_Load(object sender, EventArgs e)
        {
            if (m_DialogLoaded)
                return;

            // Uses the same lock as Finished. If the work has already ended, BeginInvoke schedules
            // FinishedPriv to run after Load returns, and m_DialogLoaded stays false, so no
            // minimum display wait applies.
            lock(this)
            {
                if (IsExecutionFinished())
                {
                    BeginInvoke(new MethodInvoker(FinishedPriv));
                }
                else
                {
                    m_DialogLoaded = true;
                    m_StartDialogTime = DateTime.Now;
                }
            }

            if (m_DialogLoaded)
            {
                Text = m_StartedText;
                labelImage.Text = m_ImageText;
                labelMessage.Text = String.Empty;
                labelTime.Text = String.Empty;
                progressBar1.Value = 0;

                if (m_ProgressDialogIcon != null)
                    Icon = m_ProgressDialogIcon;

                if (m_Image != null)
                    pictureBox1.Image = m_Image;

                // Replays the status Update cached before the form was loaded.
                lock(pictureBox1)
                {
                    if (m_LastStatusArgs != null)
                        UpdatePriv(m_LastStatusSender, m_LastStatusArgs);
                }

                // Queues a repaint after Load so the reset texts and any replayed status are
                // drawn.
                BeginInvoke(new MethodInvoker(Refresh));
            }
        }

        /// <summary>
        /// Blocking entry point, called on the UI thread. It resets per-run state, subscribes to
        /// Status and starts Execute on a thread-pool thread. It then waits up to
        /// MaximumTimeWithoutDialog with a wait cursor and shows the modal dialog only if the work
        /// is still running. Afterwards it unsubscribes and rethrows the executor's exception, so a
        /// normal return means success.
        /// </summary>
        public void Run(IProgressExecutor executor)
        {
            m_ProgressExecutor = executor;
            m_DialogLoaded = false;
            m_Finished = false;
            m_ExecutorException = null;
            m_LastStatusSender = null;
            m_LastStatusArgs = null;
            buttonCancel.Enabled = true;

            // A fresh event for each run; Finished sets it.
            m_FinishedEvent = new ManualResetEvent(false);

            m_ProgressExecutor.Status += new ProgressStatusEventHandler(Update);

            MethodInvoker mi = new MethodInvoker(m_ProgressExecutor.Execute);
            AsyncCallback ac = new AsyncCallback(Finished);

            // Taken just before the work starts, so the time estimate covers the whole run.
            m_StartExecutionTime = DateTime.Now;

            mi.BeginInvoke(ac, null);

            Cursor cursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            // Paints pending windows before blocking, since the wait below dispatches no messages.
            ProcessPaintMessages();
            m_FinishedEvent.WaitOne(m_MaximumTimeWithoutDialog, false);
            Cursor.Current = cursor;

            if (!IsExecutionFinished())
            {
                // In single-execution mode, the form appears in the taskbar and opens at its
                // designer start position.
                if (m_SingleExecution)
                {
                    ShowInTaskbar = true;
                    ShowDialog();
                }
                else
                {
                    // Otherwise the handle is recreated and the form reopens at m_Location. After
                    // the first show, StartPosition becomes Manual and the location it closed at
                    // is kept for the next run.
                    Visible = false;
                    RecreateHandle();
                    Location = m_Location;
                    ShowDialog();
                    StartPosition = FormStartPosition.Manual;
                    m_Location = Location;
                    if (m_ExecutorException == null)
                    {
                        m_DialogLoaded = true;
                        Visible = true;
                    }
                    else
                    {
                        Visible = false;
                    }
                }
                // Drains paint messages left after the dialog closes.
                ProcessPaintMessages();
            }

            // A new delegate for the same target and method compares equal, so this removes the
            // handler added at the start.
            m_ProgressExecutor.Status -= new ProgressStatusEventHandler(Update);

            if (m_ExecutorException != null)
            {
                // A cancel reaches the caller here as whatever Execute threw, such as
                // ProgressCancelException.
                throw m_ExecutorException;
            }
        }

        private DateTime m_StartExecutionTime;
        private DateTime m_StartDialogTime;
        private System.Exception m_ExecutorException;
        private IProgressExecutor m_ProgressExecutor;

        /// <summary>
        /// Volatile because the worker writes these and the UI thread also reads them outside the
        /// lock, in IsExecutionFinished and the Closing handler.
        /// </summary>
        private volatile bool m_DialogLoaded;
        private volatile bool m_Finished;

        private ManualResetEvent m_FinishedEvent;

        private bool m_SingleExecution;
        private Point m_Location;
        /// <summary>
        /// Last non-empty status seen by Update; guarded by lock(pictureBox1).
        /// </summary>
        private Object m_LastStatusSender;
        private ProgressStatusEventArgs m_LastStatusArgs;
        private System.Drawing.Icon m_ProgressDialogIcon;
        private System.Drawing.Image m_Image;

        public event KeyEventHandler KeyF1;

        /// <summary>
        /// F1 goes to KeyF1 subscribers first. Setting Handled consumes the key; otherwise default
        /// dialog key processing runs.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if ((keyData == Keys.F1) && (KeyF1 != null))
            {
                KeyEventArgs e = new KeyEventArgs(keyData);

                KeyF1(this, e);

                if (e.Handled)
                    return true;
            }

            return base.ProcessDialogKey(keyData);
        }

        /// <summary>
        /// Removes and dispatches only WM_PAINT messages for the thread's windows (hWnd 0), so the
        /// screen updates without running input handlers.
        /// </summary>
        private void ProcessPaintMessages()
        {
            MSG msg;
            msg = new MSG();

            // The final argument 1 is PM_REMOVE, so each message leaves the queue and the loop
            // ends when none remain.
            while (PeekMessage(ref msg, 0, WM_PAINT, WM_PAINT, 1))
            {
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
        }

        /// <summary>
        /// Pumps every queued message for the thread, input included, so the dialog stays
        /// interactive during FinishedPriv's wait.
        /// </summary>
        private void ProcessAllMessages()
        {
            MSG msg;
            msg = new MSG();

            while (PeekMessage(ref msg, 0, 0, 0, 1))
            {
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
        }
    }

    /// <summary>
    /// Work run by ProgressDialog.Run. Execute runs on a worker thread and reports through Status.
    /// CancelExecution is called on the UI thread from the Cancel button or a close attempt.
    /// </summary>
    internal interface IProgressExecutor
    {
        event ProgressStatusEventHandler Status;

        void CancelExecution();
        void Execute();
    }

    /// <summary>
    /// When Execute throws this type, FinishedPriv shows CancelledText instead of AbortedText.
    /// </summary>
    internal class ProgressCancelException : ApplicationException
    {
        public ProgressCancelException()
            : base()
        {
        }

        public ProgressCancelException(string message)
            : base(message)
        {
        }

        public ProgressCancelException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    internal class ProgressStatusEventArgs : System.EventArgs
    {
        private string m_Message;
        /// <summary>
        /// -1 means no percentage; UpdatePriv ignores values outside 1 to 100.
        /// </summary>
        private int m_Percentage = -1;

        /// <summary>
        /// Message only, so the percentage stays -1; a null message leaves labelMessage unchanged.
        /// </summary>
        public ProgressStatusEventArgs(string message)
            : base()
        {
            m_Message = message;
        }

        public ProgressStatusEventArgs(int percentage)
            : base()
        {
            m_Percentage = percentage;
        }

        public ProgressStatusEventArgs(string message, int percentage)
            : base()
        {
            m_Percentage = percentage;
            m_Message = message;
        }

        public string Message
        {
            get
            {
                return m_Message;
            }
        }

        public int Percentage
        {
            get
            {
                return m_Percentage;
            }
        }
    }
}

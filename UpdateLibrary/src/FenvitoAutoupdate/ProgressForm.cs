/*
 * Shows one always-on-top wait window with a per-stage bar scaled 0..100 and an overall bar in
 * which each stage takes an equal slice of 100 percent. Callers get the window through Current and
 * call Init with the stage count. For each stage they call Calibrate and CalibrateC with its raw
 * maximum, then report raw counts through SetProgressValues, SetProgressValueC or the step
 * methods. The factors pf, pfC and baseValue are set by the calibration calls and read by the
 * setters, so calibration has to come before updates. Updates pump messages with
 * Application.DoEvents, so the calls belong on the UI thread.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;

using Microsoft.Win32;

namespace FenvitoAutoupdate
{
    /// <summary>
    /// Single progress window shared through Current; a stage bar and an overall bar.
    /// </summary>
    public class ProgressForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// The one shared instance; the constructor sets it and the Closed handler clears it.
        /// </summary>
        static ProgressForm current = null;
        #region properties / overriden base functions

        public static ProgressForm Current
        {
            get
            {
                // A closed or disposed window is replaced by a fresh one on the next access.
                if (current == null || current.IsDisposed)
                    current = new ProgressForm();
                return current;
            }
        }

        private ProgressForm()
        {
            InitializeComponent();
            if (DesignMode)
                return;
            
            // Starts in compact layout with the overall bar hidden.
            HideControls(true);
            Size = new Size(668, 100);

            // CreateSubKey creates the key if it is missing, so an absent value reads as the
            // default "0" and the window keeps its centered start position.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valnefen\Fenvito\DB_Update"))
            {
                // Registry value Minimize=1 places the window at the top-left corner.
                if (key.GetValue("Minimize", "0").ToString() == "1")
                {
                    StartPosition = FormStartPosition.Manual;
                    Location = new Point(0, 0);
                }
            }

            current = this;
        }

        public void HideControls(bool bHide)
        {
            // The panel covers the overall bar's place while that bar is hidden.
            panel1.Location = progBar_FullStat.Location;
            bool state = !bHide;
            label7.Enabled = state;
            label7.Visible = state;
            panel1.Visible = bHide;
            progBar_FullStat.Enabled = state;
            progBar_FullStat.Visible = state;
        }


        #endregion

        #region Generated Designer Code

        public System.Windows.Forms.Label label1;
        public System.Windows.Forms.Label label2;
        public System.Windows.Forms.Label label3;
        public System.Windows.Forms.Label label4;
        public System.Windows.Forms.Label label5;
        public System.Windows.Forms.ProgressBar progBar_CurStat;
        private System.Windows.Forms.Panel panel1;
        public System.Windows.Forms.Label label6;
        public System.Windows.Forms.Label label7;
        public System.Windows.Forms.ProgressBar progBar_FullStat;
        private int step_val;
        private int baseValue;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.progBar_CurStat = new System.Windows.Forms.ProgressBar();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.progBar_FullStat = new System.Windows.Forms.ProgressBar();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label6 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progBar_CurStat
            // 
            this.progBar_CurStat.Location = new System.Drawing.Point(181, 104);
            this.progBar_CurStat.Name = "progBar_CurStat";
            this.progBar_CurStat.RightToLeftLayout = true;
            this.progBar_CurStat.Size = new System.Drawing.Size(458, 16);
            this.progBar_CurStat.Step = 1;
            this.progBar_CurStat.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progBar_CurStat.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label1.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel, ((System.Byte)(0)));
            this.label1.Location = new System.Drawing.Point(16, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(626, 44);
            this.label1.TabIndex = 1;
            this.label1.Text = "label1";
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(21, 60);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(272, 24);
            this.label2.TabIndex = 2;
            this.label2.Text = "0";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(293, 60);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(272, 24);
            this.label3.TabIndex = 3;
            this.label3.Text = "Bytes gelesen";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // progBar_FullStat
            // 
            this.progBar_FullStat.Location = new System.Drawing.Point(181, 136);
            this.progBar_FullStat.Name = "progBar_FullStat";
            this.progBar_FullStat.Size = new System.Drawing.Size(458, 16);
            this.progBar_FullStat.Step = 1;
            this.progBar_FullStat.TabIndex = 4;
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(16, 104);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(107, 16);
            this.label4.TabIndex = 5;
            this.label4.Text = "Aktueller Status";
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(16, 136);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(96, 16);
            this.label5.TabIndex = 6;
            this.label5.Text = "Gesamtstatus";
            this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.DarkGray;
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel1.Enabled = false;
            this.panel1.Location = new System.Drawing.Point(197, 126);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(458, 16);
            this.panel1.TabIndex = 8;
            this.panel1.Visible = false;
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(125, 104);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(54, 16);
            this.label6.TabIndex = 9;
            this.label6.Text = "(0%)";
            this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(125, 136);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(54, 16);
            this.label7.TabIndex = 10;
            this.label7.Text = "(0%)";
            this.label7.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ProgressForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(7, 17);
            this.ClientSize = new System.Drawing.Size(658, 168);
            this.ControlBox = false;
            this.Controls.Add(this.progBar_CurStat);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.progBar_FullStat);
            this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
            this.DoubleBuffered = true;
            this.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((System.Byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.MaximumSize = new System.Drawing.Size(668, 200);
            this.MinimumSize = new System.Drawing.Size(668, 200);
            this.Name = "ProgressForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = " Bitte warten";
            this.TopMost = true;
            this.Closing += new System.ComponentModel.CancelEventHandler(this.ProgressForm_Closing);
            this.Closed += new System.EventHandler(this.ProgressForm_Closed);
            this.ResumeLayout(false);

        }
        #endregion

        private void ProgressForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is refused while bDenyClosing is true.
            e.Cancel = bDenyClosing;
        }

        public void StepIt(bool bSpin)
        {
            // bSpin selects the bouncing animation for work of unknown length; otherwise the bar
            // advances by its Step.
            if (bSpin)
                ProgressSpin(progBar_CurStat);
            else
                progBar_CurStat.PerformStep();
            // Pumps messages so the window repaints during long work on the UI thread.
            Application.DoEvents();
        }

        /// <summary>
        /// Full is ignored; behaves like StepIt(bool).
        /// </summary>
        public void StepIt(bool bSpin, bool Full)
        {
            if (bSpin)
                ProgressSpin(progBar_CurStat);
            else
                progBar_CurStat.PerformStep();
            Application.DoEvents();
        }

        /// <summary>
        /// Bounces the bar back and forth for work of unknown length: at either end the direction
        /// and step sign flip.
        /// </summary>
        public static void ProgressSpin(ProgressBar PrgBar)
        {
            // Example: Maximum 100, Value 99, Step 1, left-to-right. 99+1 reaches 100, so the bar
            // turns right-to-left and Step becomes -1, and PerformStep lowers Value to 98. At
            // Value 1 the sum 0 hits Minimum, so the direction and step flip back.
            int s = PrgBar.Step;
            if (PrgBar.RightToLeft == RightToLeft.No && PrgBar.Value + s >= PrgBar.Maximum)
            {
                PrgBar.RightToLeft = RightToLeft.Yes;
                PrgBar.Step = -s;
            }
            else if (PrgBar.RightToLeft == RightToLeft.Yes && PrgBar.Value + s <= PrgBar.Minimum)
            {
                PrgBar.RightToLeft = RightToLeft.No;
                PrgBar.Step = -s;
            }
            PrgBar.PerformStep();
        }

        #region additional properties

        /// <summary>
        /// Number of stages; Init sets it, and Calibrate accepts stage numbers only up to it.
        /// </summary>
        private int stufen = 1;
        public int Stufen
        {
            get { return stufen; }
        }
        private double sf = 1;												// stage factor
        /// <summary>
        /// pf converts a raw count within the current stage into overall percent points, and pfC
        /// converts a raw count into percent of the stage bar.
        /// </summary>
        public double pf = 1;												// progress factor
        public double pfC = 1;											    // progress factor Current stage

        /// <summary>
        /// Has to run before Calibrate, because Calibrate reads the stage count and the stage
        /// factor set here.
        /// </summary>
        public void Init(int Stufen)
        {
            stufen = Stufen;
            // Each stage gets an equal share of 100 percent, e.g. 4 stages give 25.
            sf = 100.0 / stufen;            // stage factor

            // base state initiation
            progBar_CurStat.Step = 1;
            progBar_CurStat.Value = 0;
            progBar_CurStat.RightToLeft = RightToLeft.No;

            progBar_FullStat.Step = 1;
            progBar_FullStat.Value = 0;

            label6.Text = "(0%)";
            label7.Text = "(0%)";
        }

        public bool bDenyClosing = true;

        public void CalibrateC(long MaxValue)
        {
            // Scales raw counts to 0..100; e.g. MaxValue 2000 gives 0.05 per unit. MaxValue 0
            // yields infinity and the conversion of counts throws.
            pfC = 100.0 / MaxValue;

            // progress bar zurücksetzen: ist ein normaler increasing Balken
            progBar_CurStat.Value = 0;
            progBar_CurStat.Minimum = 0;
            progBar_CurStat.Maximum = 100;
            // Undoes any direction or negative step that ProgressSpin left behind, so the stage
            // bar counts upward again.
            progBar_CurStat.RightToLeft = RightToLeft.No;
            progBar_CurStat.Step = Math.Abs(progBar_CurStat.Step);

            // Anzeigete auf 0
            step_val = 0;
            label6.Text = "(0%)";
        }

        public void Calibrate(int Stufe, long MaxValue)
        {
            // Stages are 1-based; out-of-range numbers are ignored.
            if (Stufe > 0 && Stufe <= stufen)
            {
                // erste Anzeige setzen
                progBar_CurStat.Value = 0;
                label6.Text = "(0%)";

                // Maps a count within this stage onto its share of the overall bar.
                pf = sf / MaxValue;

                // Overall bar starts the stage at its share, e.g. stage 3 of 4 starts at 50.
                baseValue = Convert.ToInt32((Stufe - 1) * sf);

                // Example for the overall bar: 4 stages, stage 2 gives baseValue 25. With MaxValue
                // 500, pf is 0.05, so a count of 300 later shows 15 + 25 = 40 percent.
                progBar_FullStat.Value = baseValue;		// Stufenstart gesamt
                label7.Text = "(" + baseValue + "%)";


                
            }
        }

        public void StepProgressValueC()
        {
            // CalibrateC resets this counter to zero, so each calibrated stage counts up from 1.
            step_val++;
            SetProgressValueC(step_val);
        }

        public void SetProgressValueC3(long V)
        {
            // Updates both the stage bar and the overall bar from one raw count.
            SetProgressValues(V);
        }

        public void SetProgressValueC(long V)
        {
            // The raw count with thousands separators is refreshed on every call, even when the
            // bar stays the same.
            label2.Text = V.ToString("N0");
            
            int pVal = Convert.ToInt32(V * pfC);
            // Counts that map to the same percent skip the bar update and the message pump, which
            // keeps frequent calls cheap.
            if (pVal != progBar_CurStat.Value)
            {
                // Clamps overshoot so setting Value does not throw.
                if (pVal > progBar_CurStat.Maximum)
                    pVal = progBar_CurStat.Maximum;
                
                progBar_CurStat.Value = pVal;					                // Current stat
                // After CalibrateC the Maximum is 100, so this percent equals pVal.
                int pIV = Convert.ToInt32((pVal * 100.0) / progBar_CurStat.Maximum); 
                if (pIV > 100) pIV = 100;
                label6.Text = "(" + pIV + "%)";

                Application.DoEvents();
            }
        }

        // Status update C + S
        public void SetProgressValues(long V)
        {
            // The message pump runs only when the overall bar moved; SetProgressValueC already
            // pumps when the stage bar changes.
            bool bDA = false;

            SetProgressValueC(V);

            int pVal = Convert.ToInt32(V * pf) + baseValue;
            // Values past the maximum are skipped rather than clamped.
            if (pVal <= progBar_FullStat.Maximum)
            {
                progBar_FullStat.Value = pVal;							// Stufe gesamt
                label7.Text = "(" + pVal + "%)";
                bDA = true;
            }

            if (bDA)
                Application.DoEvents();
        }
        #endregion

        private void ProgressForm_Closed(object sender, System.EventArgs e)
        {
            Trace.WriteLine("ProgressForm::Closed");
            // After the reference is cleared, the next access to Current builds a new window.
            current = null;
        }
    } // class
} // namespace

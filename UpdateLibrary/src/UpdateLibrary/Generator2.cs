/*
 * Subclasses the Mandanten Generator and forwards its progress notifications to a Progress event,
 * always with a null sender.
 */
using System;
using DatabaseLibrary;
using WindowsControlLibrary;
using System.Windows.Forms;
using System.Diagnostics;

namespace UpdateLibrary
{
    public class Generator2 : WindowsControlLibrary.Mandanten.Generator
    {
        public event EventHandler Progress;
        private int last_percent = 0;

        public Generator2(DB_Connection DbConnection)
            : base(DbConnection)
        {
        }

        /// <summary>
        /// Does nothing without subscribers; a null argument is forwarded only when max_lines is
        /// nonzero, and each such call adds one to last_percent and traces line_count, max_lines
        /// and that counter.
        /// </summary>
        public override void OnProgress(EventArgs e)
        {
            if (Progress == null)
            {
                return;
            }
            if (e == null)
            {
                if (max_lines == 0)
                {
                    return;
                }
                int actual_line = line_count;
                last_percent = last_percent + 1;
                Progress(null, e);
                Trace.WriteLine(line_count.ToString() + " / " + max_lines.ToString() + " / " + actual_line + " / " + last_percent, "Progress2 B");
            }
            else
            {
                Progress(null, e);
            }
        }
    }
}

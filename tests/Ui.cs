using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// Runs a call of the program on an STA thread, as the host does, while a WinForms timer
    /// answers each window it opens: a MessageBox is closed and its text returned, any other
    /// form is handed once to the answer given.
    /// </summary>
    public static class Ui
    {
        // Mono's windows are seen from every thread, so the tests open them one call at a time
        private static readonly object s_oneAtATime = new object();

        public static List<string> Run(Action call, Action<Form> answer = null)
        {
            lock (s_oneAtATime)
                return RunAlone(call, answer);
        }

        private static List<string> RunAlone(Action call, Action<Form> answer)
        {
            List<string> boxes = new List<string>();
            HashSet<Form> answered = new HashSet<Form>();
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                    {
                        var text = f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        if (text != null)
                        {
                            if (answered.Add(f))
                                boxes.Add((string)text.GetValue(f));
                            f.Close();
                        }
                        else if (answered.Add(f))
                        {
                            // answered after this tick, so that a box the answer opens is closed too
                            if (answer != null)
                                f.BeginInvoke(answer, f);
                            else
                                f.Close();
                        }
                    }
                };
                timer.Start();
                try { call(); }
                catch (Exception ex) { error = ex; }
                timer.Stop();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!thread.Join(TimeSpan.FromMinutes(2)))
                throw new TimeoutException("a window was left open");
            if (error != null)
                throw error;
            return boxes;
        }

        /// <summary>The control of a form with the given name, searched in all its children.</summary>
        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).First();
        }
    }
}

/*
 * Drives the MoveWindow wizard in-process as a user would, against a local test server.
 * OnWindowThread queues each test onto one shared STA thread, gives it its own XDG_DATA_HOME
 * folder, waits for it to end and rethrows its failure on the test thread. Inside a test, Page
 * finds the current StepPage in the control tree and Next presses it, Boxes gathers the entry
 * boxes, and Wait pumps messages until the page meets a condition or time runs out. The first test
 * walks every page from finding v7 to the end; the second leaves files waiting and checks that a
 * later start finishes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AyaNova.PlugIn.V8;
using AyaNovaMove.UI;
using Xunit;

namespace AyaNovaMove.Tests
{
    /// <summary>The window's pages, driven as a user drives them (under a display: Xvfb where there is none).</summary>
    public class WizardTests
    {
        [Fact]
        public void TheWizardGoesFromFindingV7ToTheLastPage()
        {
            string address;
            var server = Env.Server(out address);
            OnWindowThread("wizard", () =>
            {
                var window = new MoveWindow(Env.Sample);
                window.Show();
                Assert.IsType<FindPage>(Page(window));
                Next(window);
                // Waits until the scan has enabled Next.
                Wait(window, p => p is ScanPage && p.NextEnabled);
                Assert.Equal(4, window.State.Scan.Records.Single(r => r.Label == "Parts").Value);
                Next(window);

                var where = Wait(window, p => p is WherePage);
                var boxes = Boxes(where);
                // Boxes are indexed in control-tree order: box 0 takes the address, and boxes 4
                // and 5 the new password and its repeat.
                boxes[0].Text = address;
                boxes[2].Text = "whatever was typed";
                Next(window);
                // The server still has its starting password: a new one is asked for, and a weak one refused.
                Wait(window, p => boxes[4].Visible);
                boxes[4].Text = boxes[5].Text = "football";
                // The message for a weak password shows as soon as the boxes are filled, before
                // Next is pressed.
                Assert.True(Visible(where, "most common"));
                boxes[4].Text = boxes[5].Text = Env.Password;
                Next(window);

                // The records pass runs behind this page, so the wait is longer than the 60-second
                // default.
                Wait(window, p => p is CheckPage, 120);
                Assert.Equal(8, window.State.Store.Data.Files.Count);
                Assert.Equal(1, window.State.Report.NotMovedCount);
                // Read before Next, so the copy's file can be checked as gone once the move is
                // done.
                var copyFile = window.State.Copy.CopyFile;
                Next(window);

                Wait(window, p => p is DonePage, 120);
                Assert.Equal(0, window.State.Store.WaitingCount);
                // Once the pass ends with nothing waiting, the working copy's file has been
                // removed.
                Assert.False(File.Exists(copyFile));
                window.Close();
            });
            server.Stop();
        }

        [Fact]
        public void ALaterStartComesBackForTheFilesStillWaiting()
        {
            string address;
            var server = Env.Server(out address, "--password", Env.Password);
            OnWindowThread("coming-back", () =>
            {
                TargetKind target;
                var signIn = Env.SignIn(address, Env.Password, out target);
                var copy = Env.Copy(Env.Sample);
                FileQueueStore store;
                // Only the records move here, so the whole file queue is left waiting in the
                // copy's work folder for FindWaiting to find.
                MoveToV8.MoveRecords(signIn.Server, copy, true, true, true, target, null, out store);
                Assert.Equal(copy.WorkFolder, ComingBackPage.FindWaiting());

                var window = new MoveWindow(Env.Sample);
                window.Show();
                // With a queue waiting, the window opens on ComingBackPage rather than FindPage,
                // and only the password is asked for.
                var back = Wait(window, p => p is ComingBackPage);
                Boxes(back)[0].Text = Env.Password;
                Next(window);
                Wait(window, p => p is DonePage, 120);
                Assert.Equal(0, FileQueueStore.Load(copy.WorkFolder).WaitingCount);
                Assert.False(File.Exists(copy.CopyFile));
                // With the files done, the copy is gone and no waiting queue is found.
                Assert.Null(ComingBackPage.FindWaiting());
                window.Close();
            });
            server.Stop();
        }

        // Mono's WinForms posts every await's continuation to the first thread that used it, so
        // every window of the tests lives on this one thread.
        static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = StartWindowThread();

        /// <summary>
        /// The thread runs queued actions one at a time for as long as the tests run. IsBackground
        /// lets the process exit while it waits, and STA is the apartment WinForms needs.
        /// </summary>
        static System.Collections.Concurrent.BlockingCollection<Action> StartWindowThread()
        {
            var work = new System.Collections.Concurrent.BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>Runs the window on the window thread, with a data folder of its own, and passes its failure on.</summary>
        static void OnWindowThread(string name, Action test)
        {
            Exception failure = null;
            var done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                // Each test's data goes under its own folder; finally puts Env.Data back so later
                // tests see the shared one.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Env.Root, name));
                try { test(); }
                catch (Exception ex) { failure = ex; }
                finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Env.Data); done.Set(); }
            });
            // Blocks the test thread until the window thread has run the test.
            done.Wait();
            // The wrap keeps the window thread's exception as the inner exception, so its stack is
            // not lost.
            if (failure != null) throw new Exception("The window failed: " + failure.Message, failure);
        }

        /// <summary>
        /// Depth-first search: the control itself if it is a StepPage, otherwise the first page
        /// found among its children.
        /// </summary>
        static StepPage Page(Control c) => c as StepPage ?? c.Controls.Cast<Control>().Select(Page).FirstOrDefault(p => p != null);

        static List<WherePage.EnterBox> Boxes(Control c) =>
            c.Controls.Cast<Control>().SelectMany(k => k is WherePage.EnterBox box ? new List<WherePage.EnterBox> { box } : Boxes(k)).ToList();

        static bool Visible(Control c, string text) =>
            c.Controls.Cast<Control>().Any(k => (k.Visible && k.Text.Contains(text)) || Visible(k, text));

        /// <summary>
        /// Presses Next through the page itself, not through a button click.
        /// </summary>
        static void Next(MoveWindow window) => Page(window).NextPressed();

        /// <summary>Lets the window work until the page it shows is as asked.</summary>
        static StepPage Wait(MoveWindow window, Func<StepPage, bool> ready, int seconds = 60)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                // DoEvents lets this thread run the window's posted continuations while the loop
                // holds it.
                Application.DoEvents();
                var page = Page(window);
                if (page != null && ready(page)) return page;
                Thread.Sleep(20);
            }
            // On timeout the message names the page and its visible texts, using a Notice's
            // AccessibleName in place of its Text.
            throw new TimeoutException("Still on " + Page(window).GetType().Name + ": " + string.Join(" | ", Texts(Page(window))));
        }

        static IEnumerable<string> Texts(Control c) =>
            c.Controls.Cast<Control>().Where(k => k.Visible).SelectMany(k => new[] { k is Notice ? k.AccessibleName : k.Text }.Concat(Texts(k))).Where(t => !string.IsNullOrEmpty(t));
    }
}

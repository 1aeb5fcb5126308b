using System;
using AyaNova.PlugIn.V8;

namespace AyaNovaMove.UI
{
    /// <summary>
    /// What the pages of one move hand on to each other: the AyaNova 7 found, its working copy and
    /// scan, the AyaNova 8 signed in to, the options chosen, and what the move left behind.
    /// </summary>
    internal class MoveState
    {
        public V7Config Config { get; set; }
        public WorkingCopy Copy { get; set; }
        public Scan Scan { get; set; }

        public V8SignIn SignIn { get; private set; }
        public TargetKind Target { get; private set; }

        // The move options, each on until the scan page's tick is cleared.
        public bool LinkedFiles { get; set; } = true;
        public bool WebLinks { get; set; } = true;
        public bool PartNumberCombined { get; set; } = true;

        public V8 Export { get; set; }
        public FileQueueStore Store { get; set; }
        public MoveReport Report { get; set; }
        public TimeSpan RecordsTook { get; set; }
        public bool KeepCopy { get; set; }
        public bool FilesOnly { get; set; }

        /// <summary>The sign-in and the kind of AyaNova 8 it reached go together.</summary>
        public void SetSignIn(V8SignIn signIn, TargetKind target)
        {
            SignIn = signIn;
            Target = target;
        }
    }
}

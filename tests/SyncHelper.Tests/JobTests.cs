using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Each job run as the README starts it: the stand-in Premiere as its own process, and the built
// SyncHelper.exe under Mono with the stand-ins (stubs/synchelper). One stand-in at a time, since
// the helper finds Premiere by process name: the tests of this class run one after another.
public sealed class JobTests : IDisposable
{
    static readonly string Stubs = Path.Combine(Root(), "stubs");
    /// <summary>
    /// Every process started by this test instance, so that Dispose can stop those still running.
    /// </summary>
    readonly List<Started> started = new List<Started>();

    sealed class Started
    {
        public readonly Process Process;
        readonly List<string> lines = new List<string>();

        public Started(string file, IEnumerable<string> args)
        {
            // Only stdout is captured. ArgumentList passes each argument unsplit, so a value like
            // "Seq A=Cam 1,Cam 2" arrives as one argument.
            ProcessStartInfo info = new ProcessStartInfo(file) { RedirectStandardOutput = true };
            foreach (string arg in args) info.ArgumentList.Add(arg);
            Process = Process.Start(info);
            // The handler runs on another thread, so it takes the lock that Lines also takes. A
            // null Data marks the end of the stream and is skipped.
            Process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            Process.BeginOutputReadLine();
        }

        /// <summary>
        /// Returns a copy, so callers can search it while new lines still arrive.
        /// </summary>
        public string[] Lines { get { lock (lines) return lines.ToArray(); } }

        // The first line that holds the fragment, waited for up to ten seconds.
        public string WaitFor(string fragment)
        {
            // Each try rescans all lines so far, so an earlier match is found, and the first
            // matching line wins. These checks do not confirm the order of the lines.
            for (int i = 0; i < 100; i++)
            {
                string line = Lines.FirstOrDefault(l => l.Contains(fragment));
                if (line != null) return line;
                Thread.Sleep(100);
            }
            throw new Xunit.Sdk.XunitException("no line \"" + fragment + "\" in: " + string.Join(" | ", Lines));
        }
    }

    static string Root()
    {
        // Walks up from the test output folder to the first folder holding the solution file.
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "SyncHelper.slnx"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    Started Start(string file, params string[] args)
    {
        Started run = new Started(file, args);
        started.Add(run);
        return run;
    }

    Started Premiere(params string[] timelines)
    {
        Started premiere = Start(Path.Combine(Stubs, "bin", "Adobe Premiere Pro"),
            new[] { Path.Combine(Stubs, "bin", "premiere.exe") }.Concat(timelines).ToArray());
        premiere.WaitFor("listening on");
        return premiere;
    }

    // The helper's one JSON line.
    string Helper(params string[] args)
    {
        Started helper = Start(Path.Combine(Stubs, "synchelper"), args);
        Assert.True(helper.Process.WaitForExit(60000), "SyncHelper did not end");
        // The untimed WaitForExit also waits for the redirected output to be fully read, which the
        // timed call above does not.
        helper.Process.WaitForExit();
        return string.Join("\n", helper.Lines);
    }

    public void Dispose()
    {
        foreach (Started run in started)
        {
            // Kill(true) ends the whole tree, including children the synchelper script started.
            if (!run.Process.HasExited) run.Process.Kill(true);
            run.Process.WaitForExit(10000);
        }
    }

    [Fact]
    public void SyncsTheSelectedClipsByAudioChannelOneThenDeselects()
    {
        Started premiere = Premiere("Seq A=Cam 1,Cam 2,Mic", "Seq B=Wide,Close");
        // With no arguments, the selected clips of Seq A, the first timeline, are synced.
        Assert.StartsWith("{\"ok\":true,", Helper());
        premiere.WaitFor("synchronize Seq A: Cam 1, Cam 2, Mic by audio channel 1");
        premiere.WaitFor("deselect all Seq A");
    }

    [Fact]
    public void SelectAllFocusesTheNamedTimelineFirst()
    {
        Started premiere = Premiere("Seq A=Cam 1,Cam 2", "Seq B=Wide,Close");
        Assert.StartsWith("{\"ok\":true,", Helper("Seq B", "--select-all"));
        premiere.WaitFor("focus Seq B");
        premiere.WaitFor("select all Seq B: Wide, Close");
        premiere.WaitFor("synchronize Seq B: Wide, Close by audio channel 1");
    }

    [Fact]
    public void DeselectOnlyDeselectsAndThenFindsNothingSelected()
    {
        Started premiere = Premiere("Seq A=Cam 1,Cam 2");
        Assert.StartsWith("{\"ok\":true,", Helper("--deselect-only"));
        premiere.WaitFor("deselect all Seq A");
        // The second run finds nothing selected and reports it.
        Assert.Contains("\"nothing selected\"", Helper("--deselect-only"));
        Assert.DoesNotContain(premiere.Lines, l => l.StartsWith("synchronize"));
    }

    [Fact]
    public void ReportWatcherAnswersEachReportUntilItsOwnerExits()
    {
        Started premiere = Premiere("Seq A=Cam 1,Cam 2?,Mic");
        // A long sleep acts as the owner, and its pid is passed to the watcher, which must end
        // once it dies.
        Started owner = Start("sleep", "120");
        Started watcher = Start(Path.Combine(Stubs, "synchelper"), "--translation-report", owner.Process.Id.ToString());
        Assert.Equal("{\"ready\":true}", watcher.WaitFor("ready"));
        Assert.StartsWith("{\"ok\":true,", Helper());
        Assert.Contains("Cam 2", watcher.WaitFor("{\"report\":"));
        premiere.WaitFor("synchronize Seq A: Cam 1, Mic by audio channel 1");
        owner.Process.Kill();
        owner.Process.WaitForExit();
        Assert.True(watcher.Process.WaitForExit(10000), "the watcher outlived its owner");
    }

    [Fact]
    public void WithoutPremiereTheErrorIsPremiere()
    {
        Assert.Contains("\"ok\":false,\"error\":\"premiere\"", Helper());
    }

    [Fact]
    public void WithNothingSelectedTheErrorIsDisabled()
    {
        // "Seq A=" gives a timeline with no clips selected.
        Premiere("Seq A=");
        Assert.Contains("\"ok\":false,\"error\":\"disabled\"", Helper());
    }

    [Fact]
    public void AClipWithoutAudioFailsWithPremieresText()
    {
        Started premiere = Premiere("Seq A=Wide,Close!");
        Assert.StartsWith("{\"ok\":false,\"error\":\"failed\",\"message\":\"Synchronization failed: Close has no audio.\"", Helper());
        Assert.DoesNotContain(premiere.Lines, l => l.StartsWith("synchronize"));
    }
}

/*
 * Starts the program with --restore-cursors-after and a process id, and checks that Main returns
 * only after that process has ended.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace PrinoRel.Tests
{
    public class StartTests
    {
        [Fact]
        public void RestoreCursorsAfterReturnsOnceTheProcessHasEnded()
        {
            // The sleep process lasts 1.5 seconds, so a Main that waits cannot return in under a
            // second.
            Process watched = Process.Start(new ProcessStartInfo("sleep", "1.5") { UseShellExecute = false });
            Stopwatch clock = Stopwatch.StartNew();
            var done = new Thread(() => Program.Main(new[] { "--restore-cursors-after", watched.Id.ToString() }));
            done.Start();
            Assert.True(done.Join(10000));
            Assert.True(watched.HasExited);
            Assert.True(clock.ElapsedMilliseconds >= 1000);
        }
    }
}

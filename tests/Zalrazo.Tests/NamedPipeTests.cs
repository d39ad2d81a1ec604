/*
 * Exercises NamedPipe<string> on the PipeType1 name. A started pipe must raise OnRequest with each
 * sent string in turn, and Send must return within five seconds when this test has started no
 * pipe.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using Xunit;
using Zalrazo.Utilities;

namespace Zalrazo.Tests
{
    // One class, so the two tests that use the one pipe name never run at the same time.
    public class NamedPipeTests
    {
        [Fact]
        public void StartedPipeRaisesOnRequestForEverySend()
        {
            // TryTake with a 5000 ms timeout waits for the handler's Add, and fails the assertion
            // rather than blocking forever if it never runs.
            var received = new BlockingCollection<string>();
            using (var pipe = new NamedPipe<string>(NamedPipe<string>.NameTypes.PipeType1))
            {
                pipe.OnRequest += received.Add;
                pipe.Start();

                NamedPipe<string>.Send(NamedPipe<string>.NameTypes.PipeType1, "psereader://goto?tid=7&page=3");
                Assert.True(received.TryTake(out string first, 5000));
                Assert.Equal("psereader://goto?tid=7&page=3", first);

                // A later launch.
                NamedPipe<string>.Send(NamedPipe<string>.NameTypes.PipeType1, "psereader://goto?tid=8&page=1");
                // A second message on the same started pipe must also arrive, so the listener has
                // to keep serving after its first request.
                Assert.True(received.TryTake(out string second, 5000));
                Assert.Equal("psereader://goto?tid=8&page=1", second);
            }
        }

        [Fact]
        public void SendReturnsSoonWhenNothingListens()
        {
            var watch = Stopwatch.StartNew();

            NamedPipe<string>.Send(NamedPipe<string>.NameTypes.PipeType1, "psereader://goto?tid=7&page=3");

            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
        }
    }
}

/*
 * Runs the built echo server and client as separate dotnet processes and checks what they print.
 * RunningProgram starts a process and collects its stdout lines under a lock, since they arrive on
 * another thread. On Dispose it kills the process tree. Until checks a condition every 20 ms for
 * up to ten seconds. The server counts as started only once a TCP listener on port 5000 exists,
 * and the client is judged by counting its printed lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Xunit;

// The programs share the fixed port 5000 and every test uses static library state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManagedMessageSystem.Tests
{
    /// <summary>
    /// The echo server and client, started as processes from their built outputs beside the tests.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The line the client prints for each echoed answer; one client run is expected to print
        /// it eleven times.
        /// </summary>
        const string Answer = "a=10,b=12121212,c=110";

        sealed class RunningProgram : IDisposable
        {
            readonly Process m_process = new Process();
            readonly List<string> m_lines = new List<string>();

            public RunningProgram(string name)
            {
                m_process.StartInfo = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, name + ".dll"))
                {
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true
                };
                // Output events arrive on another thread, hence the lock; the null Data that marks
                // the end of the stream is skipped.
                m_process.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        lock (m_lines)
                        {
                            m_lines.Add(e.Data);
                        }
                    }
                };
                m_process.Start();
                // Without this call after Start, no OutputDataReceived events are raised.
                m_process.BeginOutputReadLine();
            }

            public int Count(string line)
            {
                lock (m_lines)
                {
                    return m_lines.Count(l => l == line);
                }
            }

            public void WaitFor(string line, int count = 1)
            {
                Until(() => Count(line) >= count, $"{count} x '{line}'");
            }

            /// <summary>
            /// Kill(true) ends the whole process tree, and WaitForExit ensures it is gone before
            /// the next test reuses port 5000.
            /// </summary>
            public void Dispose()
            {
                if (!m_process.HasExited)
                {
                    m_process.Kill(true);
                }
                m_process.WaitForExit();
            }
        }

        static void Until(Func<bool> done, string what)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        static RunningProgram StartServer()
        {
            RunningProgram server = new RunningProgram("ManagedEchoServer");
            try
            {
                // If the listener never appears, the process is disposed before the timeout is
                // rethrown, so no server outlives the failed test.
                Until(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == 5000), "the server to listen");
            }
            catch
            {
                server.Dispose();
                throw;
            }
            return server;
        }

        [Fact]
        public void ClientGetsItsSendAndEveryBroadCastEchoed()
        {
            using RunningProgram server = StartServer();
            using RunningProgram client = new RunningProgram("ManagedEchoClient");

            client.WaitFor("OnConnectSuccess");
            client.WaitFor(Answer, 11);
            server.WaitFor("OnAccept");
            // A short pause after the targets are met lets any extra echoes or accepts arrive, so
            // the exact counts below catch duplicates.
            Thread.Sleep(300);
            Assert.Equal(11, client.Count(Answer));
            Assert.Equal(1, server.Count("OnAccept"));
        }

        [Fact]
        public void ServerSeesClientGo()
        {
            using RunningProgram server = StartServer();
            using (RunningProgram client = new RunningProgram("ManagedEchoClient"))
            {
                client.WaitFor(Answer, 11);
            }
            // Disposing the client killed it; the server must report the lost channel.
            server.WaitFor("OnLost");
        }

        [Fact]
        public void ClientSeesServerGo()
        {
            RunningProgram client = null;
            try
            {
                using (RunningProgram server = StartServer())
                {
                    client = new RunningProgram("ManagedEchoClient");
                    client.WaitFor(Answer, 11);
                }
                // The server was killed at the end of its using block while the client keeps
                // running.
                client.WaitFor("OnLost");
            }
            finally
            {
                // Disposes the client even when a wait above times out.
                client?.Dispose();
            }
        }

        [Fact]
        public void ClientWithoutServerFailsToConnect()
        {
            using RunningProgram client = new RunningProgram("ManagedEchoClient");
            // No server is started, so nothing listens on port 5000 and the client must report a
            // failed connect and never a success.
            client.WaitFor("OnConnectFailed");
            Assert.Equal(0, client.Count("OnConnectSuccess"));
        }
    }
}

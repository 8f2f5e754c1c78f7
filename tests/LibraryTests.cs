/*
 * Exercises the message library end to end over loopback, with all progress driven by calling Poll
 * until a condition holds or five seconds pass. Each test builds one or two MessageSystems and
 * links a server channel to a client channel through Connect. Recorder is the handler on both
 * ends. It logs each delivered message as dispatch id, message id and text, counts losses, and can
 * echo what arrives. The tests expect callbacks to run only inside Poll, so every assertion on
 * received data follows a PollUntil.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using libManagedMessageSystem;
using Xunit;

namespace ManagedMessageSystem.Tests
{
    /// <summary>
    /// The library's rules, through MessageSystem and MessageChannel on a free loopback port.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// Payload of one string; most tests send this and every Recorder reads incoming data as
        /// this type.
        /// </summary>
        class Text : Message
        {
            public string Value = "";

            public override void Read(NetStream stream)
            {
                Value = stream.ReadString();
            }

            public override void Write(NetStream stream)
            {
                stream.WriteString(Value);
            }
        }

        /// <summary>
        /// A string's length prefix with no bytes after it.
        /// </summary>
        class Length : Message
        {
            /// <summary>
            /// In ReadingPastWhatWasSentFails this is 100, so a reader taking it as Text expects
            /// 100 string bytes that never follow.
            /// </summary>
            public int Value;

            public override void Read(NetStream stream)
            {
                Value = stream.ReadInt32();
            }

            public override void Write(NetStream stream)
            {
                stream.WriteInt32(Value);
            }
        }

        class Recorder : IMessageHandler
        {
            /// <summary>
            /// One entry per OnMsg call, or the exception text when reading fails; for example
            /// Send(text "hello", 2, 7) is recorded as "7/2/hello", so Send's second argument is
            /// the message id and its third the dispatch id.
            /// </summary>
            public readonly List<string> Received = new List<string>();
            /// <summary>
            /// Counts OnLost calls; the tests expect exactly one per dropped connection.
            /// </summary>
            public int Lost;
            /// <summary>
            /// When set, OnMsg sends each received stream straight back to its sender.
            /// </summary>
            public bool Echo;

            public void OnLost()
            {
                Lost++;
            }

            public void OnMsg(MessageChannel mc, ushort nDispatchId, ushort nMessageId, NetStream ns)
            {
                // No exception may leave a native callback, so a failed read is recorded instead.
                try
                {
                    Text text = new Text();
                    text.Read(ns);
                    Received.Add($"{nDispatchId}/{nMessageId}/{text.Value}");
                    if (Echo)
                    {
                        // Echoes the stream with the ids it arrived with; the sender is then
                        // expected to record the same "7/2/hello" entry as this side.
                        mc.Dispatch(nDispatchId, nMessageId, ns);
                    }
                }
                catch (Exception e)
                {
                    // The exception text becomes the entry, which is how
                    // ReadingPastWhatWasSentFails sees "TryRead Error".
                    Received.Add(e.Message);
                }
            }
        }

        /// <summary>
        /// Binds port 0 so the OS picks an unused loopback port, reads the number it chose, then
        /// stops listening so the library can bind it.
        /// </summary>
        static ushort FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls each given system for up to 10 ms per round; tests whose two ends live in
        /// different systems pass both so both sides make progress.
        /// </summary>
        static void PollUntil(Func<bool> done, params MessageSystem[] systems)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            while (!done())
            {
                // Fails the test once five seconds pass without done becoming true.
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                foreach (MessageSystem ms in systems)
                {
                    ms.Poll(10);
                }
            }
        }

        /// <summary>
        /// Listens with server, connects client to it and opens both ends with their recorders.
        /// </summary>
        static (MessageChannel, MessageChannel) Connect(MessageSystem server, Recorder serverSide, MessageSystem client, Recorder clientSide)
        {
            // The two callbacks set accepted and connected during polling, and each opens its end
            // with its recorder before handing it back; the tuple is (server end, client end).
            ushort port = FreePort();
            MessageChannel accepted = null;
            MessageChannel connected = null;
            server.ListenLocalSystem("127.0.0.1", port, mc =>
            {
                mc.Open(serverSide);
                accepted = mc;
            });
            client.ConnectRemoteSystem("127.0.0.1", port, mc =>
            {
                mc.Open(clientSide);
                connected = mc;
            }, ec => { });
            PollUntil(() => accepted != null && connected != null, server, client);
            return (accepted, connected);
        }

        [Fact]
        public void ConnectReportsExactlyOneOutcomeInsidePoll()
        {
            using MessageSystem ms = new MessageSystem();
            ushort port = FreePort();
            int accepts = 0, successes = 0, failures = 0;
            ms.ListenLocalSystem("127.0.0.1", port, mc => accepts++);
            // Three connects: to the listening port, to a second free port with no listener, and
            // to an address that cannot be resolved; the expected tally is one accept, one success
            // and two failures.
            ms.ConnectRemoteSystem("127.0.0.1", port, mc => successes++, ec => failures++);
            ms.ConnectRemoteSystem("127.0.0.1", FreePort(), mc => successes++, ec => failures++);
            ms.ConnectRemoteSystem("no address", port, mc => successes++, ec => failures++);
            // Nothing may be reported while the calls are made, only later inside Poll.
            Assert.Equal(0, accepts + successes + failures);

            PollUntil(() => accepts == 1 && successes + failures == 3, ms);
            // Extra polls after the target is reached would expose any second report for the same
            // connect.
            for (int i = 0; i < 5; ++i)
            {
                ms.Poll(10);
            }
            Assert.Equal((1, 1, 2), (accepts, successes, failures));
        }

        [Fact]
        public void DispatchEchoesWithTheSameIdsAndMessageIdZeroIsRefused()
        {
            using MessageSystem ms = new MessageSystem();
            Recorder serverSide = new Recorder { Echo = true };
            Recorder clientSide = new Recorder();
            (MessageChannel server, MessageChannel client) = Connect(ms, serverSide, ms, clientSide);

            // Message id 0 is refused by both Send and Dispatch without anything being sent.
            Assert.False(client.Send(new Text { Value = "zero" }, 0, 1));
            Assert.False(client.Dispatch(1, 0, new NetStream()));
            Assert.True(client.Send(new Text { Value = "hello" }, 2, 7));
            PollUntil(() => clientSide.Received.Count == 1, ms);
            Assert.Equal(new[] { "7/2/hello" }, serverSide.Received);
            Assert.Equal(new[] { "7/2/hello" }, clientSide.Received);
        }

        [Fact]
        public void BroadCastArrivesOncePerDispatchIdInOrder()
        {
            using MessageSystem ms = new MessageSystem();
            Recorder serverSide = new Recorder();
            (MessageChannel server, MessageChannel client) = Connect(ms, serverSide, ms, new Recorder());

            // Dispatch ids 5, 0 and 9 with count 3: the server expects one delivery per id in
            // array order, and dispatch id 0 is accepted although message id 0 is not.
            Assert.True(client.BroadCast(new Text { Value = "all" }, 2, new ushort[] { 5, 0, 9 }, 3));
            PollUntil(() => serverSide.Received.Count == 3, ms);
            Assert.Equal(new[] { "5/2/all", "0/2/all", "9/2/all" }, serverSide.Received);
        }

        [Fact]
        public void ReadingPastWhatWasSentFails()
        {
            using MessageSystem ms = new MessageSystem();
            Recorder serverSide = new Recorder();
            (MessageChannel server, MessageChannel client) = Connect(ms, serverSide, ms, new Recorder());

            // The server's Recorder reads this Int32 as a Text, so its string read must fail
            // rather than read past the payload.
            Assert.True(client.Send(new Length { Value = 100 }, 2, 1));
            PollUntil(() => serverSide.Received.Count == 1, ms);
            Assert.Equal("TryRead Error", serverSide.Received[0]);
        }

        [Fact]
        public void MessagesOverTheLimitsAreRefusedAndAPeerSendingOneIsDropped()
        {
            using MessageSystem serverMs = new MessageSystem();
            using MessageSystem clientMs = new MessageSystem();
            Recorder serverSide = new Recorder();
            Recorder clientSide = new Recorder();
            (MessageChannel server, MessageChannel client) = Connect(serverMs, serverSide, clientMs, clientSide);
            Text nineBytes = new Text { Value = "123456789" };

            // A 70000-character string makes Send throw "TryWrite Error" instead of returning
            // false.
            Exception e = Assert.Throws<Exception>(() => client.Send(new Text { Value = new string('x', 70000) }, 2, 1));
            Assert.Equal("TryWrite Error", e.Message);
            // Each limit is set low for one check and restored before the next, so only one
            // setting refuses nineBytes at a time.
            clientMs.SetOption(MessageSystemOption.MAX_MSG_CACHE_SIZE, 12);
            Assert.False(client.Send(nineBytes, 2, 1));
            clientMs.SetOption(MessageSystemOption.MAX_MSG_CACHE_SIZE, 65535);
            clientMs.SetOption(MessageSystemOption.MAX_BLOCK_CACHE_SIZE, 20);
            Assert.False(client.Send(nineBytes, 2, 1));
            clientMs.SetOption(MessageSystemOption.MAX_BLOCK_CACHE_SIZE, 1 << 20);

            // Only the receiver's limit is small now: the client's Send succeeds, the server drops
            // the connection, and both sides count one loss with nothing delivered.
            serverMs.SetOption(MessageSystemOption.MAX_MSG_CACHE_SIZE, 12);
            Assert.True(client.Send(nineBytes, 2, 1));
            PollUntil(() => serverSide.Lost == 1 && clientSide.Lost == 1, serverMs, clientMs);
            Assert.Empty(serverSide.Received);
        }

        [Fact]
        public void ASendBufferReplacedByANewSystemCanBeCollected()
        {
            // One system is created and disposed first so one-time allocations stay outside the
            // measurement; a hundred more must then grow the heap by less than 1 << 20 bytes.
            new MessageSystem().Dispose();
            long before = GC.GetTotalMemory(true);
            for (int i = 0; i < 100; ++i)
            {
                new MessageSystem().Dispose();
            }
            Assert.True(GC.GetTotalMemory(true) - before < 1 << 20);
        }

        [Fact]
        public void ChannelIsLostOnceWhenThePeerGoes()
        {
            using MessageSystem serverMs = new MessageSystem();
            // Not in a using statement, because the test disposes it halfway through.
            MessageSystem clientMs = new MessageSystem();
            Recorder serverSide = new Recorder();
            Recorder clientSide = new Recorder();
            (MessageChannel server, MessageChannel client) = Connect(serverMs, serverSide, clientMs, clientSide);

            // Disposing the client system ends its side; the server counts one loss, the client's
            // own handler is never told, and Send on the lost server end returns false.
            clientMs.Dispose();
            PollUntil(() => serverSide.Lost == 1, serverMs);
            for (int i = 0; i < 5; ++i)
            {
                serverMs.Poll(10);
            }
            Assert.Equal(1, serverSide.Lost);
            Assert.Equal(0, clientSide.Lost);
            Assert.False(server.Send(new Text { Value = "late" }, 2, 1));
        }
    }
}

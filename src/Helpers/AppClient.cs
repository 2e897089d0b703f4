/*
 * Talks to an already running instance of the app over a local named pipe. IsPipeServerOpen only
 * tests whether a connection succeeds within one second, while ShutdownWithWorkspaceState
 * connects, sends one "exit-with-state" request and waits for one reply on the same stream. Every
 * message in either direction uses the same framing: Serialize turns a value into JSON with the
 * shared settings, WriteToPipe prefixes the UTF-8 bytes with their length, and ReadFromPipe and
 * Deserialize undo those steps in reverse. Both ends must use this framing, since the reader
 * relies on the length prefix to know where a message ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZenleNix.Helpers
{
    /// <summary>
    /// Client for the named pipe served by a running Evlavel instance; each message is a 4-byte
    /// length followed by UTF-8 JSON.
    /// </summary>
    internal static class AppClient
    {
        /// <summary>
        /// Local pipe name; the client and the running instance must use exactly this name to find
        /// each other.
        /// </summary>
        public const string PipeName = "Evlavel-IPC";

        /// <summary>
        /// Shared by every Serialize and Deserialize call; SerializeReadOnlyTypes allows read-only
        /// types to be written.
        /// </summary>
        private static DataContractJsonSerializerSettings jsonSettings = new DataContractJsonSerializerSettings()
        {
            SerializeReadOnlyTypes = true,
        };

        /// <summary>
        /// Returns whether our Evlavel pipe server is available, which indicates that some Evlavel window is running.
        /// </summary>
        public static bool IsPipeServerOpen()
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.WriteThrough))
                {
                    // Waits at most 1000 ms; a timeout or any other failure is caught below and
                    // reported as no server, and the using block closes the test connection at
                    // once.
                    client.Connect(1000);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the running instance to exit while keeping its workspace state. The task completes
        /// when the reply type is "OK"; an "error" reply, any other reply, a failed read or a
        /// failed connection is first passed to HandleNonCriticalError and then ends in an
        /// InvalidOperationException with a user-facing message.
        /// </summary>
        public static Task ShutdownWithWorkspaceState()
        {
            var cancellation = new CancellationTokenSource();
            cancellation.CancelAfter(3000);
            return Task.Run(
                () =>
                {
                    try
                    {
                        using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.WriteThrough))
                        {
                            client.Connect(1000);
                            Serialize(new PipeRequest() { Type = "exit-with-state" }, client);
                            var response = Deserialize<PipeResponse>(client);
                            // An "error" reply carries its message in Value, and the fallback text
                            // is used when Value is not a string; a null reply or a null type
                            // falls to the next branch.
                            if (response?.Type == "error")
                            {
                                throw new InvalidOperationException(response.Value as string ?? "Error shutting down application");
                            }
                            else if (response?.Type != "OK")
                            {
                                throw new InvalidOperationException("Unexpected pipe response");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Program.HandleNonCriticalError(e);
                        throw new InvalidOperationException("Unable to restart Evlavel automatically. Please close Evlavel manually and try again.");
                    }

                }, cancellation.Token);
        }

        public static void Serialize<T>(T value, PipeStream stream)
        {
            string json = Serialize(value);
            WriteToPipe(stream, json);
        }

        public static void WriteToPipe(PipeStream stream, string json)
        {
            // The writer is not disposed, because disposing a BinaryWriter also closes the pipe,
            // which must stay open for the reply.
            var writer = new BinaryWriter(stream, Encoding.UTF8);
            var bytes = Encoding.UTF8.GetBytes(json);
            // The prefix is a 4-byte little-endian count of UTF-8 bytes, not characters; e.g. "é"
            // is one char but two bytes, so its prefix is 2.
            writer.Write((uint)bytes.Length);
            writer.Write(bytes);
            writer.Flush();
        }

        public static string Serialize<T>(T value)
        {
            using (var memStream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(T), jsonSettings);
                serializer.WriteObject(memStream, value);

                // Rewind so the reader starts at the JSON just written; without this ReadToEnd
                // returns an empty string.
                memStream.Position = 0;
                var sr = new StreamReader(memStream);
                return sr.ReadToEnd();
            }
        }

        public static T Deserialize<T>(PipeStream stream) where T : class
        {
            var json = ReadFromPipe(stream);
            using (var memStream = new MemoryStream())
            {
                // The string is turned back into bytes so the serializer can read it from a
                // stream; StreamWriter's default encoding is UTF-8.
                var sw = new StreamWriter(memStream);
                sw.Write(json);
                sw.Flush();

                memStream.Position = 0;

                var serializer = new DataContractJsonSerializer(typeof(T), jsonSettings);
                return serializer.ReadObject(memStream) as T;
            }
        }

        public static string ReadFromPipe(PipeStream pipeServer)
        {
            var reader = new BinaryReader(pipeServer, Encoding.UTF8);
            // Blocks until the 4-byte prefix arrives; if the pipe ends first, ReadUInt32 throws
            // EndOfStreamException.
            var totalLength = (int)reader.ReadUInt32();
            var bytes = new List<byte>();
            // ReadBytes may return fewer bytes than asked for, so the loop asks again for the
            // rest; e.g. for a 10-byte message a first read of 6 bytes is followed by a request
            // for 4. An empty part means the pipe has ended.
            while (bytes.Count < totalLength)
            {
                var readPart = reader.ReadBytes(totalLength - bytes.Count);
                if (readPart.Length == 0)
                {
                    throw new EndOfStreamException("Pipe closed before the whole message was read");
                }
                bytes.AddRange(readPart);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}

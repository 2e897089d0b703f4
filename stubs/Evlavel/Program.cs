// Stand-in for Evlavel, the desktop app that the installer installs, so that the installer's tests
// can run it: it serves the "Evlavel-IPC" named pipe in the protocol of the installer's AppClient
// (a 4-byte length, then UTF-8 JSON), answers {"type":"exit-with-state"} with {"type":"OK"} and
// exits. A connection that sends nothing is closed and the next one awaited.
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Evlavel
{
    static class Program
    {
        [DataContract]
        class Message
        {
            [DataMember(Name = "type", EmitDefaultValue = false)]
            public string Type { get; set; }

            [DataMember(Name = "value", EmitDefaultValue = false)]
            public string Value { get; set; }
        }

        static void Main()
        {
            var serializer = new DataContractJsonSerializer(typeof(Message));
            // One server serves every connection, so that a client never meets a closed listener.
            using (var pipe = new NamedPipeServerStream("Evlavel-IPC", PipeDirection.InOut, 1))
            {
                while (true)
                {
                    pipe.WaitForConnection();
                    var reader = new BinaryReader(pipe, Encoding.UTF8);
                    Message request;
                    try
                    {
                        var length = (int)reader.ReadUInt32();
                        request = (Message)serializer.ReadObject(new MemoryStream(reader.ReadBytes(length)));
                    }
                    catch (EndOfStreamException)
                    {
                        pipe.Disconnect();
                        continue;
                    }
                    var exit = request.Type == "exit-with-state";
                    var response = exit
                        ? new Message() { Type = "OK" }
                        : new Message() { Type = "error", Value = "Unknown request: " + request.Type };
                    var responseJson = new MemoryStream();
                    serializer.WriteObject(responseJson, response);
                    var writer = new BinaryWriter(pipe, Encoding.UTF8);
                    writer.Write((uint)responseJson.Length);
                    writer.Write(responseJson.ToArray());
                    writer.Flush();
                    if (exit)
                    {
                        return;
                    }
                    pipe.Disconnect();
                }
            }
        }
    }
}

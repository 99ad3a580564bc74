/*
 * Checks wire field names by reflecting over the assemblies instead of talking to a Windows peer.
 * Messages lists each anonymous type's property names, so a test can require that a given message
 * shape exists or that no message uses certain names. Heartbeat is invoked through reflection
 * against an anonymous pipe to read its first message. The folder receiver's acknowledgement type
 * is found by scanning its chunk handler's method body for constructor calls.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TelteLin.WindowsSupport;
using Xunit;

namespace TelteLin.Tests
{
    // Both ends of the UAC pipes need Windows peers, and the folder receiver Windows file handles,
    // so these check that the senders write the names the other end reads.
    public class WireNameTests
    {
        static List<string> Messages(Assembly assembly)
        {
            // Each anonymous message shape compiles to one generic type named by its properties.
            return assembly.GetTypes()
                .Where(type => type.IsDefined(typeof(CompilerGeneratedAttribute), false) && type.Name.Contains("AnonymousType"))
                .Select(type => string.Join(",", type.GetProperties().Select(property => property.Name)))
                .ToList();
        }

        [Fact]
        public void AgentReportsUseTheBrokersNames()
        {
            var messages = Messages(typeof(TelteLin.UacSupport.UacLease).Assembly);
            Assert.Contains("type,sessionId,expiresAt", messages);
            Assert.Contains("type,success", messages);
            Assert.DoesNotContain(messages, message => message.Split(',').Any(name => name == "expires" || name == "closed" || name == "capture"));
        }

        [Fact]
        public async Task HelperHeartbeatsAndAcknowledgementsAreCommands()
        {
            Assert.Contains("command,nonce,sessionId,revision", Messages(typeof(UacClient).Assembly));
            // Heartbeat is private and static, so it is looked up by binding flags and handed the
            // pipe, a nonce, a one-slot semaphore and the token.
            var heartbeat = typeof(UacClient).GetMethod("Heartbeat", BindingFlags.NonPublic | BindingFlags.Static);
            using (var server = new AnonymousPipeServerStream(PipeDirection.Out))
            using (var client = new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle))
            using (var stop = new CancellationTokenSource())
            {
                var beating = (Task)heartbeat.Invoke(null, new object[] { server, new string('a', 64), new SemaphoreSlim(1, 1), stop.Token });
                var message = Json.Read<Dictionary<string, object>>(await UacPipe.ReadAsync(client, CancellationToken.None));
                // The first heartbeat carries sequence 1. After cancelling, the awaited task must
                // finish without throwing, or the test fails.
                stop.Cancel();
                await beating;
                Assert.Equal("heartbeat", message["command"]);
                Assert.Equal(1, message["sequence"]);
            }
        }

        [Fact]
        public void FolderReceiverAcksInTheShapeTheSenderReads()
        {
            // The ack is the one anonymous object that the receiver's chunk handler creates; 0x73 is newobj.
            var handler = typeof(ControllerReceiveClient).GetNestedTypes(BindingFlags.NonPublic)
                .Single(type => type.Name.StartsWith("<Binary>")).GetMethod("MoveNext", BindingFlags.NonPublic | BindingFlags.Instance);
            var code = handler.GetMethodBody().GetILAsByteArray();
            // Every byte position is tried as the start of an instruction. Where the four bytes
            // after a match are not a method token, ResolveMethod throws ArgumentException and
            // that position is dropped. Single then requires exactly one anonymous constructor
            // among the rest.
            var created = Enumerable.Range(0, code.Length - 4).Where(at => code[at] == 0x73)
                .Select(at => { try { return handler.Module.ResolveMethod(BitConverter.ToInt32(code, at + 1)); } catch (ArgumentException) { return null; } })
                .OfType<ConstructorInfo>().Single(constructor => constructor.DeclaringType.Name.Contains("AnonymousType"));
            // The arguments follow the ack shape's property order: a type, a 32-character id and a
            // uint sequence. Parsing the written JSON must yield nextSequence 1, so the third
            // property must carry that name.
            var ack = FileProtocol.Control(Json.Write(created.Invoke(new object[] { "ack", new string('1', 32), 1u })));
            Assert.Equal(1, ack["nextSequence"]);
        }
    }
}

/*
 * Adapts the receive side of a WebSocket into a read-only Stream so binary relay messages can be
 * read as one continuous byte stream. Only ReadAsync works: a Close message reads as end of
 * stream, and the synchronous, seek and write members throw.
 */
using System; using System.IO; using System.Net; using System.Net.Sockets; using System.Net.WebSockets; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Threading.Tasks;
namespace TelteLin.WindowsSupport {
public sealed class RfbSocketStream:Stream {
 readonly ClientWebSocket socket;
 int length;
 public RfbSocketStream(ClientWebSocket socket){this.socket=socket;}
 public override async Task<int> ReadAsync(byte[] buffer,int offset,int count,CancellationToken token){
  for(;;){
   var r=await socket.ReceiveAsync(new ArraySegment<byte>(buffer,offset,count),token).ConfigureAwait(false);
   if(r.MessageType==WebSocketMessageType.Close)return 0;
   // Non-binary frames fail. So does any message whose summed receives pass 1,048,576 bytes, for
   // example three 400,000-byte chunks of one message.
   if(r.MessageType!=WebSocketMessageType.Binary||(length+=r.Count)>1048576)throw new InvalidDataException("Invalid VNC relay frame");
   if(r.EndOfMessage)length=0;
   // Empty chunks loop instead of returning 0, because callers would take 0 as end of stream.
   if(r.Count>0)return r.Count;
  }
 }
 public override bool CanRead{get{return true;}}
 public override bool CanSeek{get{return false;}}
 public override bool CanWrite{get{return false;}}
 public override long Length{get{throw new NotSupportedException();}}
 public override long Position{get{throw new NotSupportedException();}set{throw new NotSupportedException();}}
 public override int Read(byte[] b,int o,int n){throw new NotSupportedException();}
 public override void Flush(){}
 public override long Seek(long n,SeekOrigin o){throw new NotSupportedException();}
 public override void SetLength(long n){throw new NotSupportedException();}
 public override void Write(byte[] b,int o,int n){throw new NotSupportedException();}
}
}

/*
 * Keeps one controller per session by holding a named Local mutex and recording the name in a
 * per-process set, with both guarded by a single lock. The owner serves a local control channel
 * that accepts only 'open'. A later launch calls TryOpenExisting, which asks that owner to open
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace TelteLin.WindowsSupport {
// One per session; the mutex is released exactly once.
public sealed class ControllerInstance:IDisposable {
readonly string name;
HostMutex mutex;
readonly Action open;
static readonly object gate=new object();
static readonly HashSet<string> owned=new HashSet<string>();
ControllerInstance(string name,HostMutex mutex,Action open){
this.name=name;
this.mutex=mutex;
this.open=open;}
static string Name(string session){
if(!Enrollment.Token(session))throw new ArgumentException("Invalid controller session");
return LocalControl.PipeName+".Controller."+session;}
public static ControllerInstance TryAcquire(string session,Action open){
 string name=Name(session);
 lock(gate){
 // If the name is already held in this process, the method returns null without touching the
 // mutex.
 if(owned.Contains(name))return null;
 var mutex=HostMutex.TryAcquire(@"Local\"+name);
 if(mutex==null)return null;
 owned.Add(name);
 return new ControllerInstance(name,mutex,open);}}
// True once the live owner has taken this launch's open.
public static bool TryOpenExisting(string session){
 string name=Name(session);
 lock(gate)
 if(!owned.Contains(name))
 using(var ownership=HostMutex.TryAcquire(@"Local\"+name)){
 if(ownership!=null)return false;}
 // The request waits at most 1500 ms. A timeout or any other failure returns false.
 try{using(var linger=new CancellationTokenSource(1500))
 return LocalControl.SendAsync(name,new ControlRequest{command="open",
 requestId=Guid.NewGuid().ToString("N")},linger.Token).GetAwaiter().GetResult().success;}
 catch{return false;}}
public Task RunAsync(CancellationToken token){
// Any command other than 'open' is never performed here.
 return new LocalControl(name,()=>null,r=>{
 if(r.command!="open")throw new InvalidOperationException("Open only");
 open();
 return new ControlResponse{success=true};}).RunAsync(token);}
public void Dispose(){
 lock(gate){
 // Clearing mutex makes any repeated Dispose call a no-op.
 if(mutex==null)return;
 mutex.Dispose();mutex=null;owned.Remove(name);}}}
}

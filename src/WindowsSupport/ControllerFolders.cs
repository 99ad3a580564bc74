/*
 * Builds the received-folder path for a company and counter under a fixed root, then opens it in
 * Explorer while a FileDirectoryLease on that folder is held.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace TelteLin.WindowsSupport {
public static class ControllerFolders {
public const string Root=@"C:\lorbetia\remote";
public static string Received(string company,string counter){return Path.Combine(Root,FileProtocol.SafeComponent(company,80)+" - "+FileProtocol.SafeComponent(counter,80),"received");}
internal static ProcessStartInfo ExplorerStartInfo(string folder){
    // Explorer is resolved from the Windows directory rather than a search path and is started
    // directly, with UseShellExecute off.
    var explorer=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe");
return new ProcessStartInfo(explorer,"\""+folder+"\"")
{UseShellExecute=false};
}
public static void Open(string company,string counter){
 var folder=Received(company,counter);
using(new FileDirectoryLease(folder))
 {
 using(Process.Start(ExplorerStartInfo(folder))){}
 }
}
}}

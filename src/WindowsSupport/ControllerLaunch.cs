/*
 * Parses the custom-scheme launch link into a session and a ticket. It also registers that scheme
 * for the current user, so the link starts the given executable.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TelteLin.WindowsSupport {
public sealed class ControllerLaunch {
public readonly string SessionId;
public readonly string Ticket;
ControllerLaunch(string session,string ticket){
SessionId=session;
Ticket=ticket;}
// The exact string shape is the allowlist.
public static ControllerLaunch Parse(string uri){
 // Over 256 characters is rejected before matching; a valid link is 174.
 if(uri==null||uri.Length>256)throw new ArgumentException("Invalid controller launch");
 // \A and \z anchor the whole string, so no prefix, suffix or trailing newline passes. Both values
 // must be exactly 64 lowercase hex digits.
 var m=Regex.Match(uri,@"\Ateltelin-remote-folder://open\?session=([a-f0-9]{64})&ticket=([a-f0-9]{64})\z",RegexOptions.CultureInvariant);
 if(!m.Success)throw new ArgumentException("Invalid controller launch");
 return new ControllerLaunch(m.Groups[1].Value,m.Groups[2].Value);}
public static void Register(string executable,string registryPath=@"Software\Classes\teltelin-remote-folder"){
 executable=Path.GetFullPath(executable);
 // A quote in the path would break the quoted icon and command values written below.
 if(!File.Exists(executable)||executable.IndexOf('"')>=0)throw new IOException("Controller helper is missing");
 using(var key=Registry.CurrentUser.CreateSubKey(registryPath)){
 key.SetValue("","URL:TELTELIN receive folder");key.SetValue("URL Protocol","");
 using(var icon=key.CreateSubKey("DefaultIcon"))icon.SetValue("","\""+executable+"\",0");
 using(var command=key.CreateSubKey(@"shell\open\command"))command.SetValue("","\""+executable+"\" --control-folder \"%1\"");}}}
}

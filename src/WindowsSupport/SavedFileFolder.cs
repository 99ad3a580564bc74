/*
 * Holds the local folder for saved files and persists it as a JSON preference under a settings
 * directory. The constructor loads a valid preference and keeps the default root on any of the
 * caught failures. Save validates a folder and writes the preference through a temp file, then
 * swaps the in-memory root under the lock.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Text; using System.Threading;
namespace TelteLin.WindowsSupport {
public sealed class SavedFileFolder {
 public const string DefaultRoot=@"C:\lorbetia\remote";
 readonly string settingsRoot;
 readonly object gate=new object();
 string root=DefaultRoot;
 public SavedFileFolder(string settingsRoot){
  this.settingsRoot=Path.GetFullPath(settingsRoot);
  try{
   var p=Path.Combine(this.settingsRoot,"file-folder.json");
   if(File.Exists(p)&&new FileInfo(p).Length<=16384){
    var values=Json.Read<Dictionary<string,object>>(File.ReadAllText(p));
    object s,r;
    // Only schema 1 with a string root is accepted. A root that Validate rejects throws
    // IOException, and the catch below then leaves the default in place.
    if(values!=null&&values.TryGetValue("schema",out s)&&s is int&&(int)s==1&&values.TryGetValue("root",out r)&&r is string)root=Validate((string)r);
   }
  }catch(IOException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}catch(InvalidOperationException){}
 }
 public string Root { get { lock(gate)return root; } }
 static string Validate(string path){
  // Requires a drive-letter path such as D:\files, so relative paths and UNC paths like
  // \\server\share fail.
  if(string.IsNullOrWhiteSpace(path)||path.Length<3||!char.IsLetter(path[0])||path[1]!=':'||(path[2]!='\\'&&path[2]!='/'))throw new IOException("Choose a local folder");
  return Path.GetFullPath(path);
 }
 public void Save(string folder){
  folder=Validate(folder);
  using(new FileDirectoryLease(Path.Combine(folder,"sent")))using(new FileDirectoryLease(folder))using(var settings=new FileDirectoryLease(settingsRoot)){
   var preference=Path.Combine(settings.Path,"file-folder.json");
   var temp=Path.Combine(settings.Path,Guid.NewGuid().ToString("N")+".tmp");
   try{
    File.WriteAllText(temp,Json.Write(new{schema=1,root=folder}));
    if(File.Exists(preference)){
     // A reparse point at the preference path is refused rather than replaced.
     if((File.GetAttributes(preference)&FileAttributes.ReparsePoint)!=0)throw new IOException("Invalid folder preference file");
     File.Replace(temp,preference,null);
    } else {
     File.Move(temp,preference);
    }
    lock(gate)root=folder;
   } finally { if(File.Exists(temp))File.Delete(temp); }
  }
 }
}
}

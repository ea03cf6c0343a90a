/*
 * Exercises the installer against throwaway copies of the stub game folder and judges every result
 * by SHA-256 hashes checked against the manifest's originalSha256 and patchedSha256 values.
 * Install, upgrade and uninstall go through Installer.Main or Installer.Run on a fresh folder from
 * Game(). Refusal tests snapshot the whole folder before and after to show it is left unchanged.
 * Patch streams for Installer.Apply are built by hand: a gzip of a signature, two hashes, an
 * output length, an operation count and the operations.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class InstallerTests {
  /// <summary>
  /// Stubs is four directories above the build output, while Base holds manifest.json and the
  /// patches folder that Run reads as its package.
  /// </summary>
  static readonly string Base=AppDomain.CurrentDomain.BaseDirectory,Stubs=Path.GetFullPath(Path.Combine(Base,"../../../../stubs"));
  const string Backup=".sh3-thai-backup-0.1.0";
  static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
  static ModManifest Manifest(){return Json.Deserialize<ModManifest>(File.ReadAllText(Path.Combine(Base,"manifest.json")));}
  static byte[] Sha(byte[] b){using(var s=SHA256.Create())return s.ComputeHash(b);}
  static string Hex(string file){return BitConverter.ToString(Sha(File.ReadAllBytes(file))).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Substring(from.Length+1) strips the source prefix plus one separator, so from must have no
  /// trailing separator. Existing files are overwritten, which is how the stub "previous" files are
  /// laid over an installed game.
  /// </summary>
  static string Copy(string from,string to){foreach(string f in Directory.GetFiles(from,"*",SearchOption.AllDirectories)){string t=Path.Combine(to,f.Substring(from.Length+1));Directory.CreateDirectory(Path.GetDirectoryName(t));File.Copy(f,t,true);}return to;}
  static string Temp(){return Path.Combine(Path.GetTempPath(),"thai-"+Guid.NewGuid().ToString("N"));}
  static string Game(){return Copy(Path.Combine(Stubs,"game"),Temp());}
  /// <summary>
  /// Sorted "path=hash" pairs joined by "|", so any added, removed or changed file changes the
  /// string. Attribute changes do not show up here.
  /// </summary>
  static string Snap(string dir){return string.Join("|",Directory.GetFiles(dir,"*",SearchOption.AllDirectories).OrderBy(f=>f).Select(f=>f+"="+Hex(f)));}
  /// <summary>
  /// Console output is sent to the writer and stays there after the action returns.
  /// </summary>
  static string Out(Action run){var w=new StringWriter();Console.SetOut(w);run();return w.ToString();}
  static void Hashes(string game,Func<Payload,string> expected){foreach(Payload p in Manifest().files)Assert.Equal(expected(p),Hex(Path.Combine(game,p.path)));}
  static int Main(string game,string action){return Installer.Main(new[]{"--game",game,"--"+action});}
  // The earlier release: sh3.exe and msg.arc at the previous build, pic.arc untouched, a backup with two attribute entries.
  static string Earlier(){
    string g=Game(),backup=Path.Combine(g,Backup);Installer.Run(g,"install",Base);
    // Removing pic.arc from the backup and writing only two attribute entries makes a backup that
    // knows nothing of pic.arc.
    File.Delete(Path.Combine(backup,"data/pic.arc"));File.WriteAllText(Path.Combine(backup,"attributes.json"),"[128,128]");
    // The previous build has been laid over the game, and pic.arc is put back to the stub original
    // because the install above patched it.
    Copy(Path.Combine(Stubs,"previous"),g);File.Copy(Path.Combine(Stubs,"game/data/pic.arc"),Path.Combine(g,"data/pic.arc"),true);return g;
  }
  /// <summary>
  /// Returns the parent of the copied patches folder, with the serialized manifest written beside
  /// it, so Run finds the same layout it finds in Base.
  /// </summary>
  static string Package(ModManifest m){string dir=Copy(Path.Combine(Base,"patches"),Path.Combine(Temp(),"patches"));File.WriteAllText(Path.Combine(dir,"../manifest.json"),Json.Serialize(m));return Path.GetDirectoryName(dir);}
  /// <summary>
  /// A byte[] is written raw, a string as its UTF-8 bytes with no length prefix, and a byte as one
  /// byte. Anything else becomes a 4-byte little-endian UInt32, so int literals in the op lists are
  /// uint fields.
  /// </summary>
  static byte[] Gz(params object[] parts){var m=new MemoryStream();using(var g=new GZipStream(m,CompressionMode.Compress))using(var w=new BinaryWriter(g))foreach(object p in parts)if(p is byte[] b)w.Write(b);else if(p is string s)w.Write(Encoding.UTF8.GetBytes(s));else if(p is byte k)w.Write(k);else w.Write(Convert.ToUInt32(p));return m.ToArray();}
  /// <summary>
  /// The header is the 8-byte signature, the SHA-256 of the input, the SHA-256 of the expected
  /// output, the output length and the operation count.
  /// </summary>
  static byte[] Patch(byte[] from,byte[] to,uint length,uint count,params object[] ops){return Gz(new object[]{"SH3THP1\0",Sha(from),Sha(to),length,count}.Concat(ops).ToArray());}
  static readonly byte[] Source=Encoding.ASCII.GetBytes("abcdef"),Result=Encoding.ASCII.GetBytes("abcXY");
  /// <summary>
  /// Op 0 copies 3 bytes from offset 0, giving "abc". Op 1 inserts 2 literal bytes, "XY". That is 5
  /// bytes in all, matching Result.
  /// </summary>
  static readonly object[] Ops={(byte)0,0,3,(byte)1,2,"XY"};

  [Fact]public void CheckChangesNothing(){string g=Game(),before=Snap(g);Assert.Equal(0,Main(g,"check"));Assert.Contains("CHECK PASSED",Out(()=>Installer.Run(g,"check",Base)));Assert.Equal(before,Snap(g));}
  [Fact]public void InstallPatchesAndBacksUp(){
    string g=Game();Assert.Equal(0,Main(g,"install"));Hashes(g,p=>p.patchedSha256);Hashes(Path.Combine(g,Backup),p=>p.originalSha256);
    Assert.True(File.Exists(Path.Combine(g,Backup,"attributes.json")));Assert.Contains("already installed",Out(()=>Installer.Run(g,"install",Base)));
  }
  [Fact]public void InstallUpgradesPreviousBuild(){string g=Game();Assert.Equal(0,Main(g,"install"));Copy(Path.Combine(Stubs,"previous"),g);Assert.Contains("previous Thai mod (upgrade supported)",Out(()=>Installer.Run(g,"install",Base)));Hashes(g,p=>p.patchedSha256);}
  [Fact]public void UninstallRestoresOriginals(){
    string g=Game();Assert.Equal(0,Main(g,"install"));File.SetAttributes(Path.Combine(g,"sh3.exe"),FileAttributes.ReadOnly);Assert.Equal(0,Main(g,"uninstall"));Hashes(g,p=>p.originalSha256);Assert.Equal(FileAttributes.Normal,File.GetAttributes(Path.Combine(g,"sh3.exe")));Assert.True(Directory.Exists(Path.Combine(g,Backup)));
    g=Earlier();Assert.Equal(0,Main(g,"uninstall"));Hashes(g,p=>p.originalSha256);
  }
  [Fact]public void ApplyCopiesAndInserts(){Assert.Equal(Result,Installer.Apply(Source,Patch(Source,Result,5,2,Ops)));}

  [Fact]public void ApplyRefusesBadPatches(){
    void Refuses(string message,byte[] from,byte[] to,uint length,uint count,params object[] ops){Assert.Equal(message,Assert.Throws<InvalidDataException>(()=>Installer.Apply(Source,Patch(from,to,length,count,ops))).Message);}
    Assert.Equal("Invalid patch signature",Assert.Throws<InvalidDataException>(()=>Installer.Apply(Source,Gz("SH3THP2\0"))).Message);
    // A length of 256 MiB plus one byte is rejected before any operation is read.
    Refuses("Original file hash mismatch",Result,Result,5,2,Ops);Refuses("Patch limits exceeded",Source,Result,256u*1024*1024+1,0);
    // A copy from offset 4 for 3 bytes ends at 7, past the 6-byte source. A 3-byte copy into a
    // 2-byte output overflows. Opcode 2 is unknown.
    Refuses("Invalid copy bounds",Source,Result,5,1,(byte)0,4,3);Refuses("Output overflow",Source,Result,2,1,(byte)0,0,3);Refuses("Unknown patch operation",Source,Result,5,1,(byte)2);
    // A stray trailing byte after the declared ops is rejected. An insert of 5 bytes with only
    // "XY" present is truncated. Passing Source as the target hash makes the correct output fail
    // the final check.
    Refuses("Patch length mismatch",Source,Result,5,2,Ops.Concat(new object[]{(byte)0}).ToArray());Refuses("Truncated patch",Source,Result,5,1,(byte)1,5,"XY");Refuses("Patched file hash mismatch",Source,Source,5,2,Ops);
  }
  [Fact]public void RunRefusesAndLeavesTheFolder(){
    Assert.Equal("Game directory does not exist",Assert.Throws<InvalidDataException>(()=>Installer.Run(Game()+"-missing","check",Base)).Message);
    // The snapshot is taken after setup, so only changes made by Run itself would fail the
    // equality check.
    void Refuses(string action,string message,Action<string,ModManifest> setup){string g=Game();var m=Manifest();setup(g,m);string before=Snap(g),package=Package(m);Assert.Contains(message,Assert.ThrowsAny<Exception>(()=>Installer.Run(g,action,package)).Message);Assert.Equal(before,Snap(g));}
    Refuses("check","Unsupported manifest",(g,m)=>m.version="2.0.0");Refuses("check","Unsupported manifest",(g,m)=>m.files=m.files.Take(2).ToArray());
    Refuses("check","Invalid manifest paths",(g,m)=>m.files[1].path="data/pic.arc");Refuses("check","Invalid patch path",(g,m)=>m.files[0].patch="../manifest.json");
    Refuses("check","Unsupported data/arc.arc",(g,m)=>File.AppendAllText(Path.Combine(g,"data/arc.arc"),"x"));Refuses("check","Unsupported or modified file: data/msg.arc",(g,m)=>File.AppendAllText(Path.Combine(g,"data/msg.arc"),"x"));
    // Restoring the original sh3.exe after a full install leaves a mix of patched and original
    // files.
    Refuses("install","Partial installation detected. Run uninstall first.",(g,m)=>{Installer.Run(g,"install",Base);File.Copy(Path.Combine(Stubs,"game/sh3.exe"),Path.Combine(g,"sh3.exe"),true);});
    // With the previous build present but no backup folder, the message is expected to name the
    // backup folder.
    Refuses("install","Patch hash mismatch: pic.arc.patch",(g,m)=>m.files[2].patchSha256="0");Refuses("install",Backup,(g,m)=>Copy(Path.Combine(Stubs,"previous"),g));
    Refuses("install","Existing backup does not match",(g,m)=>{Directory.CreateDirectory(Path.Combine(g,Backup));File.WriteAllText(Path.Combine(g,Backup,"sh3.exe"),"x");});
    Refuses("uninstall","Original backup is missing",(g,m)=>{});Refuses("repair","Use --check, --install, or --uninstall",(g,m)=>{});
    // /bin/sleep is copied in as sh3.exe and started with argument 60, so a process is running
    // from this folder's executable. The finally block kills it even when the assertion fails.
    Process running=null;try{Refuses("check","Close this game's sh3.exe",(g,m)=>{File.Copy("/bin/sleep",Path.Combine(g,"sh3.exe"),true);running=Process.Start(new ProcessStartInfo(Path.Combine(g,"sh3.exe"),"60"){UseShellExecute=false});});}finally{running?.Kill();}
  }
  /// <summary>
  /// Upgrading from Earlier() takes the backup's attribute list from two entries to three.
  /// </summary>
  [Fact]public void UpgradeAppendsPicAttributesToAnOlderBackup(){string g=Earlier();Installer.Run(g,"install",Base);Assert.Equal(3,Json.Deserialize<int[]>(File.ReadAllText(Path.Combine(g,Backup,"attributes.json"))).Length);}
  /// <summary>
  /// An unknown action and a missing --game both give exit code 1.
  /// </summary>
  [Fact]public void MainRefusesBadArguments(){Assert.Equal(1,Installer.Main(new[]{"--game",Game(),"--repair"}));Assert.Equal(1,Installer.Main(new[]{"--check"}));}
}

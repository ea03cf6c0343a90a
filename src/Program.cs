/*
 * Checks, installs or removes a patch for three game files in a chosen folder, using a
 * manifest.json and patch files found next to the executable. Main gets the action and folder from
 * arguments or from an interactive menu and folder dialog. Run then checks the manifest, a catalog
 * file hash and the SHA-256 state of each target file. It builds every replacement in memory
 * before writing anything: patched bytes from Apply on install, backup bytes on uninstall. Replace
 * writes each file through a temp file, and Run puts back the starting bytes if a later write
 * fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;

/// <summary>
/// Hash fields hold lowercase hex, as produced by Hash. A match on either previousSha256 or
/// legacySha256 marks a file as an earlier patched state.
/// </summary>
public class Payload { public string path; public string patch; public string originalSha256; public string patchedSha256; public string patchSha256; public string previousSha256; public string legacySha256; public int originalBytes; public int patchedBytes; }
public class ModManifest { public string version; public string status; public string catalogSha256; public Payload[] files; }
public static class Installer {
  /// <summary>
  /// Returns 64 lowercase hex characters with no dashes, so results compare directly with manifest
  /// strings.
  /// </summary>
  static string Hash(byte[] data){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant();}
  static void Require(bool condition,string error){if(!condition)throw new InvalidDataException(error);}
  /// <summary>
  /// ReadBytes returns fewer bytes at end of stream instead of throwing, so a short read becomes a
  /// "Truncated patch" error here.
  /// </summary>
  static byte[] Exact(BinaryReader r,int n){byte[] b=r.ReadBytes(n);Require(b.Length==n,"Truncated patch");return b;}
  /// <summary>
  /// Patch layout after gzip decompression: an 8-byte signature, the 32-byte source hash, the
  /// 32-byte result hash, a uint32 output length, a uint32 operation count, then the operations,
  /// with integers little-endian as BinaryReader reads them.
  /// </summary>
  public static byte[] Apply(byte[] original,byte[] patch){
    using(var input=new MemoryStream(patch))using(var gz=new GZipStream(input,CompressionMode.Decompress))using(var reader=new BinaryReader(gz)){
      Require(Encoding.ASCII.GetString(Exact(reader,8))=="SH3THP1\0","Invalid patch signature");
      byte[] originalHash=Exact(reader,32),patchedHash=Exact(reader,32);
      // The source hash is checked before any operation runs, so copy offsets always refer to the
      // bytes the patch was built from.
      Require(Hash(original)==BitConverter.ToString(originalHash).Replace("-","").ToLowerInvariant(),"Original file hash mismatch");
      // These limits cap the output at 256 MiB and one million operations; outLength then sizes
      // the MemoryStream.
      uint outLength=reader.ReadUInt32(),opCount=reader.ReadUInt32();Require(outLength<=256u*1024u*1024u&&opCount<=1000000u,"Patch limits exceeded");
      using(var output=new MemoryStream((int)outLength)){
        for(uint op=0;op<opCount;op++){
          byte kind=reader.ReadByte();
          // Kind 0 copies count bytes from original at source, and kind 1 inserts count literal
          // bytes from the patch. The ulong sum prevents uint wraparound: source 0xFFFFFFFF plus
          // count 2 would wrap to 1 and pass the bounds check.
          if(kind==0){uint source=reader.ReadUInt32(),count=reader.ReadUInt32();Require((ulong)source+count<=(ulong)original.Length,"Invalid copy bounds");Require(output.Length+count<=outLength,"Output overflow");output.Write(original,(int)source,(int)count);}
          else if(kind==1){uint count=reader.ReadUInt32();Require(output.Length+count<=outLength,"Output overflow");byte[] data=Exact(reader,(int)count);output.Write(data,0,data.Length);}
          else throw new InvalidDataException("Unknown patch operation");
        }
        // The output must exactly fill the declared length, and the stream must end after the last
        // operation.
        Require(output.Length==outLength&&gz.ReadByte()==-1,"Patch length mismatch");
        byte[] result=output.ToArray();Require(Hash(result)==BitConverter.ToString(patchedHash).Replace("-","").ToLowerInvariant(),"Patched file hash mismatch");
        return result;
      }
    }
  }
  /// <summary>
  /// Compares each process's main module path with sh3.exe in this folder. If a process cannot be
  /// inspected, the check throws instead of skipping it, and every Process is disposed.
  /// </summary>
  static bool GameRunning(string game){foreach(Process p in Process.GetProcessesByName("sh3"))try{if(string.Equals(Path.GetFullPath(p.MainModule.FileName),Path.Combine(game,"sh3.exe"),StringComparison.OrdinalIgnoreCase))return true;}catch{throw new IOException("Cannot verify running sh3.exe; close the game first.");}finally{p.Dispose();}return false;}
  /// <summary>
  /// Writes to a uniquely named temp file beside the target and clears ReadOnly so File.Replace can
  /// overwrite. The finally block removes a leftover temp file and reapplies the given attributes,
  /// which can set ReadOnly again.
  /// </summary>
  static void Replace(string target,byte[] bytes,FileAttributes attributes){string temp=target+".thai-"+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllBytes(temp,bytes);try{File.SetAttributes(target,File.GetAttributes(target)&~FileAttributes.ReadOnly);File.Replace(temp,target,null);}finally{if(File.Exists(temp))File.Delete(temp);if(File.Exists(target))File.SetAttributes(target,attributes);}}
  public static void Run(string game,string action,string package){
    game=Path.GetFullPath(game);Require(Directory.Exists(game),"Game directory does not exist");var serializer=new JavaScriptSerializer();
    // Requires exactly three entries, in the fixed order checked below. Later steps rely on that
    // order, because attribute backups index pic.arc as entry 2.
    var manifest=serializer.Deserialize<ModManifest>(File.ReadAllText(Path.Combine(package,"manifest.json"),Encoding.UTF8));Require(manifest.version=="1.0.0"&&manifest.files.Length==3,"Unsupported manifest");
    Require(manifest.files[0].path=="sh3.exe"&&manifest.files[1].path=="data/msg.arc"&&manifest.files[2].path=="data/pic.arc","Invalid manifest paths");Require(!GameRunning(game),"Close this game's sh3.exe before installation, checking, or removal.");
    // Continues only when data/arc.arc matches the manifest's catalog hash.
    string catalog=Path.Combine(game,"data/arc.arc");Require(File.Exists(catalog)&&Hash(File.ReadAllBytes(catalog))==manifest.catalogSha256,"Unsupported data/arc.arc");
    var originals=new List<byte[]>();var outputs=new List<byte[]>();var attrs=new List<FileAttributes>();var isOriginal=new List<bool>();var isPatched=new List<bool>();var isPrevious=new List<bool>();
    // A patch name with any directory part is rejected, so it can only name a file directly inside
    // patches. Each target must be original, patched or previous, or the run stops before anything
    // is written. Results go into parallel lists indexed like manifest.files.
    foreach(Payload payload in manifest.files){Require(payload.patch==Path.GetFileName(payload.patch),"Invalid patch path");string target=Path.Combine(game,payload.path);byte[] current=File.ReadAllBytes(target);string hash=Hash(current);bool original=hash==payload.originalSha256,patched=hash==payload.patchedSha256,previous=hash==payload.previousSha256||hash==payload.legacySha256;Require(original||patched||previous,"Unsupported or modified file: "+payload.path+"\nSHA256: "+hash);originals.Add(current);attrs.Add(File.GetAttributes(target));isOriginal.Add(original);isPatched.Add(patched);isPrevious.Add(previous);Console.WriteLine(payload.path+": "+(original?"original (supported)":patched?"Thai mod (supported)":"previous Thai mod (upgrade supported)"));}
    if(action=="check"){Console.WriteLine("CHECK PASSED");return;}
    string backup=Path.Combine(game,".sh3-thai-backup-0.1.0");
    if(action=="install"){
      bool alreadyInstalled=isPatched.TrueForAll(x=>x);
      if(alreadyInstalled){Console.WriteLine("Zaldaren-TH v1.0 game files are already installed. Thank you for using Zaldaren-TH Thai MOD.");return;}
      // A file already patched while others are not is allowed only if its hash also counts as
      // previous. For example, a patched sh3.exe next to an original msg.arc is rejected.
      for(int i=0;i<isPatched.Count;i++)Require(!isPatched[i]||isPrevious[i],"Partial installation detected. Run uninstall first.");
      // The source is the current bytes when they are original, otherwise the backup copy, and
      // either must hash to originalSha256. All outputs are built and checked before the backup
      // step or any write.
      for(int i=0;i<manifest.files.Length;i++){Payload payload=manifest.files[i];byte[] patch=File.ReadAllBytes(Path.Combine(package,"patches",payload.patch));Require(Hash(patch)==payload.patchSha256,"Patch hash mismatch: "+payload.patch);byte[] source=isOriginal[i]?originals[i]:File.ReadAllBytes(Path.Combine(backup,payload.path));Require(Hash(source)==payload.originalSha256,"Original backup missing or invalid for upgrade");byte[] patched=Apply(source,patch);Require(patched.Length==payload.patchedBytes&&Hash(patched)==payload.patchedSha256,"Output validation failed");outputs.Add(patched);}
      // An existing backup copy must match the original hash. A missing copy can only be created
      // from a file that is currently original, so an upgrade needs an earlier backup.
      Directory.CreateDirectory(backup);for(int i=0;i<manifest.files.Length;i++){string copy=Path.Combine(backup,manifest.files[i].path);Directory.CreateDirectory(Path.GetDirectoryName(copy));if(File.Exists(copy))Require(Hash(File.ReadAllBytes(copy))==manifest.files[i].originalSha256,"Existing backup does not match");else{Require(isOriginal[i],"Upgrade requires existing original backup");File.WriteAllBytes(copy,originals[i]);}}
      // attributes.json stores attribute values as ints in manifest order. A two-entry list from
      // an older backup without pic.arc gets a third entry, but only while pic.arc is still
      // original.
      string attrPath=Path.Combine(backup,"attributes.json");if(!File.Exists(attrPath))File.WriteAllText(attrPath,serializer.Serialize(attrs.ConvertAll(x=>(int)x)),Encoding.UTF8);
      else{var old=new List<int>(serializer.Deserialize<int[]>(File.ReadAllText(attrPath,Encoding.UTF8)));Require(old.Count==2||old.Count==3,"Invalid backup attributes");if(old.Count==2){Require(isOriginal[2],"New texture backup requires original pic.arc");old.Add((int)attrs[2]);File.WriteAllText(attrPath,serializer.Serialize(old),Encoding.UTF8);}}
    }else if(action=="uninstall"){
      // Two entries are accepted only when pic.arc is currently original, because no backup of it
      // exists then.
      Require(Directory.Exists(backup),"Original backup is missing");int[] old=serializer.Deserialize<int[]>(File.ReadAllText(Path.Combine(backup,"attributes.json"),Encoding.UTF8));Require(old.Length==3||old.Length==2&&isOriginal[2],"Invalid backup attributes");
      // For an index past the stored entries, the verified current bytes and current attributes
      // are reused in place of a backup.
      for(int i=0;i<manifest.files.Length;i++){byte[] original=i<old.Length?File.ReadAllBytes(Path.Combine(backup,manifest.files[i].path)):originals[i];Require(Hash(original)==manifest.files[i].originalSha256,"Backup hash mismatch");outputs.Add(original);if(i<old.Length)attrs[i]=(FileAttributes)old[i];}
    }else throw new ArgumentException("Use --check, --install, or --uninstall");
    // An index is added before its Replace call, so a failing file is rolled back too. The
    // rollback writes the bytes read at the start of this run, then rethrows.
    List<int> applied=new List<int>();try{for(int i=0;i<manifest.files.Length;i++){applied.Add(i);Replace(Path.Combine(game,manifest.files[i].path),outputs[i],attrs[i]);}}catch{foreach(int i in applied)Replace(Path.Combine(game,manifest.files[i].path),originals[i],attrs[i]);throw;}
    Console.WriteLine(action=="install"?"INSTALL COMPLETE - Zaldaren-TH Thai MOD v1.0. Set Language = English and Subtitles = On.":"UNINSTALL COMPLETE - Zaldaren-TH. Original files restored; backup retained.");
    Console.WriteLine("Thai translation and mod project by Zaldaren-TH | FREE ONLY - NOT FOR SALE");
  }
  /// <summary>
  /// STAThread is required for FolderBrowserDialog.
  /// </summary>
  [STAThread]public static int Main(string[] args){
    // With no arguments the installer shows a menu and a folder dialog, and waits for Enter before
    // closing.
    bool interactive=args.Length==0;
    try{
      Console.OutputEncoding=new UTF8Encoding(false);Console.Title="Zaldaren-TH | Silent Hill 3 Thai MOD v1.0";string game=null,action="check";
      Console.WriteLine("============================================================");
      Console.WriteLine("  ZALDAREN-TH - SILENT HILL 3 THAI MOD v1.0");
      Console.WriteLine("  Thai translation and mod project by Zaldaren-TH");
      Console.WriteLine("  แปลไทยโดย Zaldaren-TH แปลเกมที่ชอบ");
      Console.WriteLine("  แจกฟรีเท่านั้นห้ามจำหน่าย | FREE ONLY - NOT FOR SALE");
      Console.WriteLine("============================================================");
      if(interactive){
        Console.WriteLine("Zaldaren-TH v1.0\n1 Install or Upgrade / 2 Uninstall / 3 Check");
        // Any input other than "1" or "2" falls back to check.
        string choice=Console.ReadLine();action=choice=="1"?"install":choice=="2"?"uninstall":"check";
        // Cancelling the dialog returns 1 without running anything.
        using(var dialog=new FolderBrowserDialog()){dialog.Description="Zaldaren-TH v1.0 - Select Silent Hill 3 game folder containing sh3.exe";dialog.ShowNewFolderButton=false;if(dialog.ShowDialog()!=DialogResult.OK)return 1;game=dialog.SelectedPath;}
      }else for(int i=0;i<args.Length;i++){if(args[i]=="--game"&&i+1<args.Length)game=args[++i];else if(args[i]=="--install"||args[i]=="--uninstall"||args[i]=="--check")action=args[i].Substring(2);else throw new ArgumentException("Usage: ThaiModInstaller.exe --game PATH --install|--uninstall|--check");}
      // Without an action flag the action stays "check", and the last flag given wins. The package
      // directory is the executable's own folder.
      Require(game!=null,"Missing --game directory");Run(game,action,AppDomain.CurrentDomain.BaseDirectory);if(interactive){Console.WriteLine("Press Enter to close.");Console.ReadLine();}return 0;
    }catch(Exception ex){Console.Error.WriteLine("FAILED: "+ex.Message);if(interactive){Console.WriteLine("Press Enter to close.");Console.ReadLine();}return 1;}
  }
}

/*
 * Loads a bundle of reference firmware images and their XML map definitions, and accepts a
 * reference only after its size, SHA-256 hashes, base address, map and patch bounds and fixed code
 * anchors all check out. Library recognises an image by exact hash, or by letting it differ only
 * inside defined maps, the checksum word and patches that are wholly applied or wholly unapplied.
 * Checksum correction rewrites one 16-bit word so that the big-endian word sum over the
 * application area becomes 0xAA55. Saving writes only a verified copy to a new path. Program
 * builds the Library before anything else, then either handles a command-line switch or opens the
 * window, and ComPort wraps a serial port for byte input and output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;

namespace Xt660 {
/// <summary>
/// JavaScriptSerializer fills these public fields by name, so they must match the manifest's JSON
/// keys exactly.
/// </summary>
public class Definition {
  public string id,label,variant,bin_file,file,bin_sha256,xdf_sha256,code_family;
  public int bin_size,base_address;
}
public class Manifest { public int schema_version; public Definition[] definitions; }
public class PatchEntry { public int Address; public byte[] Before, After; }
public class Patch { public string Title; public List<PatchEntry> Entries = new List<PatchEntry>(); }
/// <summary>
/// Maps holds one flag per byte of Bytes and is true wherever an XDF map's data lies, and the
/// identification methods treat those bytes as free to differ.
/// </summary>
public class Reference { public Definition Definition; public byte[] Bytes; public bool[] Maps; public List<Patch> Patches = new List<Patch>(); }
public class FileCheck { public string filename,sha256,identity,variant,family,checksum,boot; public int bytes,base_address; public bool matched,checksum_pass; }
public sealed class Library {
  public readonly List<Reference> References = new List<Reference>();
  /// <summary>
  /// The constructor throws on the first bad definition, so a bundle that is only partly valid
  /// yields no Library at all.
  /// </summary>
  public Library(string root) {
    var m = new JavaScriptSerializer().Deserialize<Manifest>(File.ReadAllText(Path.Combine(root,"manifest.json")));
    if (m.schema_version != 1 || m.definitions == null || m.definitions.Length == 0) throw new InvalidDataException("Unsupported bundle manifest");
    foreach (var d in m.definitions) {
      byte[] bin = File.ReadAllBytes(ChildPath(root,d.bin_file)), xdf = File.ReadAllBytes(ChildPath(root,d.file));
      if (bin.Length != d.bin_size || Hash(bin) != d.bin_sha256 || Hash(xdf) != d.xdf_sha256) throw new InvalidDataException("Bundle hash mismatch: "+d.id);
      if (Base(bin) != d.base_address) throw new InvalidDataException("Invalid BIN base");
      var r = new Reference { Definition = d, Bytes = bin, Maps = new bool[bin.Length] };
      var doc = new XmlDocument { XmlResolver = null };
      var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
      using (var xs = new MemoryStream(xdf)) using (var xr = XmlReader.Create(xs,settings)) doc.Load(xr);
      // Requiring a zero XDF base lets the map and patch addresses below serve directly as array
      // indices into bin.
      if (doc.SelectSingleNode("/XDFFORMAT/XDFHEADER/BASEOFFSET").Attributes["offset"].Value != "0") throw new InvalidDataException("XDF base is not zero");
      foreach (XmlNode me in doc.SelectNodes("/XDFFORMAT/XDFTABLE/XDFAXIS[@id='z']/EMBEDDEDDATA")) {
        int a = Number(me.Attributes["mmedaddress"].Value);
        // For example, a 16-row, 16-column table of 8-bit elements gives 16*16*8/8 = 256 bytes,
        // and checked turns an oversized product into an OverflowException instead of a wrapped
        // value.
        int n = checked(int.Parse(me.Attributes["mmedrowcount"].Value)*int.Parse(me.Attributes["mmedcolcount"].Value)*int.Parse(me.Attributes["mmedelementsizebits"].Value))/8;
        // Maps must lie inside addresses 0x1800 to 0xF800, shifted by the base, so a 59,392-byte
        // image with base 0x1800 allows indices 0 to 0xE000.
        if (a < 0x1800-d.base_address || a+n > 0xF800-d.base_address) throw new InvalidDataException("Map outside application");
        for (int i=a;i<a+n;i++) r.Maps[i]=true;
      }
      foreach (XmlNode pn in doc.SelectNodes("/XDFFORMAT/XDFPATCH")) {
        var p = new Patch { Title = pn.SelectSingleNode("title").InnerText };
        foreach (XmlNode en in pn.SelectNodes("XDFPATCHENTRY")) {
          var e = new PatchEntry { Address=Number(en.Attributes["address"].Value), Before=Hex(en.Attributes["basedata"].Value), After=Hex(en.Attributes["patchdata"].Value) };
          int s = Number(en.Attributes["datasize"].Value);
          // Patch data must be non-empty and the same length before and after, and it must end
          // below 0xF7FC, which keeps patches off the checksum word and the two-byte trailer that
          // follows it.
          if (s <= 0 || s != e.Before.Length || s != e.After.Length || e.Address < 0x1800-d.base_address || e.Address+s > 0xF7FC-d.base_address) throw new InvalidDataException("Invalid patch bounds");
          p.Entries.Add(e);
        }
        if (p.Entries.Count == 0) throw new InvalidDataException("Empty patch");
        r.Patches.Add(p);
      }
      if (!ChecksumAnchors(bin,d)) throw new InvalidDataException("Checksum instructions do not match: "+d.id);
      References.Add(r);
    }
  }
  public static string Hash(byte[] data) { using (var s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(data)).Replace("-","").ToLowerInvariant(); }
  /// <summary>
  /// Values with a "0x" prefix in any case are read as hexadecimal, and all others as decimal.
  /// </summary>
  static int Number(string s) { return s.StartsWith("0x",StringComparison.OrdinalIgnoreCase)?Convert.ToInt32(s.Substring(2),16):int.Parse(s); }
  static byte[] Hex(string s) { if((s.Length&1)!=0)throw new InvalidDataException("Odd patch length"); return Enumerable.Range(0,s.Length/2).Select(i=>Convert.ToByte(s.Substring(i*2,2),16)).ToArray(); }
  /// <summary>
  /// Appending a separator to the root before the prefix test stops a sibling such as "bundle2"
  /// from passing as a child of "bundle".
  /// </summary>
  static string ChildPath(string root,string path) { string p=Path.GetFullPath(Path.Combine(root,path)); if(!p.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Path outside bundle"); return p; }
  /// <summary>
  /// The base is derived only from the length: 65,536 bytes gives 0, 59,392 (0xE800) bytes gives
  /// 0x1800, and any other length throws.
  /// </summary>
  public static int Base(byte[] data) { if(data.Length==0x10000)return 0; if(data.Length==0xE800)return 0x1800; throw new InvalidDataException("Expected a 65,536-byte or 59,392-byte BIN. Files are never padded or truncated."); }
  /// <summary>
  /// Adds big-endian 16-bit words over addresses 0x1800 to 0xF7FF, modulo 0x10000, so the bytes
  /// 0x12,0x34 at 0x1800 contribute 0x1234.
  /// </summary>
  public static int Sum(byte[] data) { int baseAddress=Base(data),s=0; for(int i=0x1800-baseAddress;i<0xF800-baseAddress;i+=2)s=(s+((data[i]<<8)+data[i+1]))&0xFFFF; return s; }
  static bool EqualsAt(byte[] bytes,int at,byte[] expected) { return at>=0 && at+expected.Length<=bytes.Length && expected.Select((b,i)=>bytes[at+i]==b).All(b=>b); }
  /// <summary>
  /// Besides checking code_family, this requires fixed byte sequences at two family-specific
  /// addresses and a fixed trailer at 0xF7FE, each shifted by the definition's base.
  /// </summary>
  static bool ChecksumAnchors(byte[] data,Definition d) { bool early=d.code_family=="early"; if(!early&&d.code_family!="late")return false; return EqualsAt(data,(early?0x5358:0x4B65)-d.base_address,Hex(early?"ccf7ff16a489":"ccf7ff16971d")) && EqualsAt(data,(early?0xA489:0x971D)-d.base_address,Hex(early?"4df080165fa47c0ddece180087c7e3003431b7c6841f8c1000b7c62603165fa408082705be0dde23e5b7c6c6008daa552702c6ff":"4df0801656b17c0e62ce180087c7e3003431b7c6841f8c1000b7c626031656b108082705be0e6223e5b7c6c6008daa552702c6ff")) && EqualsAt(data,0xF7FE-d.base_address,Hex("5aa5")); }
  public static bool PatchMatches(byte[] bytes,Patch p,bool applied) { return p.Entries.All(e=>EqualsAt(bytes,e.Address,applied?e.After:e.Before)); }
  public bool Matches(byte[] data,Reference r) {
    if(data.Length!=r.Bytes.Length || !ChecksumAnchors(data,r.Definition)) return false;
    // The two bytes of the checksum word are allowed to differ because correcting the checksum
    // changes them.
    var allowed=(bool[])r.Maps.Clone(); int b=r.Definition.base_address; allowed[0xF7FC-b]=allowed[0xF7FD-b]=true;
    // A patch frees its changed bytes only when every entry matches entirely in one state, so a
    // half-applied patch leaves those bytes bound to the reference.
    foreach(var p in r.Patches) if(PatchMatches(data,p,false)||PatchMatches(data,p,true)) foreach(var e in p.Entries) for(int i=0;i<e.Before.Length;i++) if(e.Before[i]!=e.After[i]) allowed[e.Address+i]=true;
    return data.Select((v,n)=>v==r.Bytes[n]||allowed[n]).All(v=>v);
  }
  /// <summary>
  /// An exact hash match wins, and otherwise the first reference that tolerates the differences is
  /// returned, or null.
  /// </summary>
  public Reference Identify(byte[] bytes) { string hash=Hash(bytes); return References.FirstOrDefault(r=>r.Definition.bin_sha256==hash) ?? References.FirstOrDefault(r=>Matches(bytes,r)); }
  /// <summary>
  /// Copies the 0xE000 application bytes into a clone of the reference at the reference's own
  /// offset, so a 65,536-byte image can be checked against a 59,392-byte reference and the reverse,
  /// with the boot area taken from the reference.
  /// </summary>
  public bool MatchesApplication(byte[] data,Reference reference) { int current=Base(data),registered=reference.Definition.base_address; var aligned=(byte[])reference.Bytes.Clone(); Buffer.BlockCopy(data,0x1800-current,aligned,0x1800-registered,0xE000); return Matches(aligned,reference); }
  public Reference IdentifyApplication(byte[] bytes) { return References.FirstOrDefault(r=>MatchesApplication(bytes,r)); }
  /// <summary>
  /// Reference boot areas that are all 0xFF are ignored, and the rest must be byte-identical or
  /// this throws.
  /// </summary>
  public byte[] KnownBoot() { var boots=References.Select(r=>r.Bytes.Skip(0xF800-r.Definition.base_address).ToArray()).Where(b=>b.Any(v=>v!=0xFF)).ToList(); if(boots.Count==0||boots.Any(b=>!b.SequenceEqual(boots[0])))throw new InvalidDataException("No unique reviewed boot profile in this bundle."); return (byte[])boots[0].Clone(); }
  /// <summary>
  /// This accepts the image only when its application part is recognised and its boot area is blank
  /// (all 0xFF) or equal to KnownBoot, and it then corrects the checksum on a copy.
  /// </summary>
  public byte[] PrepareWrite(byte[] bytes) { Base(bytes); if(IdentifyApplication(bytes)==null)throw new InvalidDataException("BIN code or patch layout is not supported. Use the matching BIN and XDF."); var boot=bytes.Skip(0xF800-Base(bytes)).ToArray(); if(!boot.All(v=>v==0xFF)&&!boot.SequenceEqual(KnownBoot()))throw new InvalidDataException("BIN contains a different boot. Boot replacement is not supported."); var b=(byte[])bytes.Clone(); int at=0xF7FC-Base(b),value=((b[at]<<8)+b[at+1]+0xAA55-Sum(b))&0xFFFF; b[at]=(byte)(value>>8);b[at+1]=(byte)value; if(Sum(b)!=0xAA55)throw new InvalidDataException("Automatic checksum verification failed."); return b; }
  public FileCheck Inspect(byte[] bytes,string name) { int baseAddress=Base(bytes),s=Sum(bytes); var r=Identify(bytes); return new FileCheck{filename=name,sha256=Hash(bytes),bytes=bytes.Length,base_address=baseAddress,matched=r!=null,identity=(r==null?"Unrecognised BIN":r.Definition.label),variant=(r==null?"":r.Definition.variant),family=(r==null?null:r.Definition.code_family),checksum="0x"+s.ToString("X4"),checksum_pass=r!=null&&s==0xAA55,boot=bytes.Skip(0xF800-baseAddress).All(v=>v==0xFF)?"FF placeholder; boot not captured":"Populated"}; }
  /// <summary>
  /// The new word is old + 0xAA55 - sum: with a sum of 0x1234 and an old word of 0, it becomes
  /// 0x9821, and the sum becomes 0x1234 + 0x9821 = 0xAA55.
  /// </summary>
  public byte[] CorrectCopy(byte[] input) { Reference r=Identify(input); if(r==null) throw new InvalidDataException("Unrecognised code or incomplete patch; checksum saving is unavailable."); var b=(byte[])input.Clone(); int baseAddress=Base(b),at=0xF7FC-baseAddress,value=((b[at]<<8)+b[at+1]+0xAA55-Sum(b))&0xFFFF; b[at]=(byte)(value>>8);b[at+1]=(byte)value; if(Sum(b)!=0xAA55)throw new InvalidDataException("Checksum verification failed"); return b; }
  /// <summary>
  /// The output may not be the input path (case-insensitive) or an existing file whose hash equals
  /// a registered reference, and the written file is read back and compared.
  /// </summary>
  public void SaveCopy(byte[] bytes,string input,string output) { string target=Path.GetFullPath(output); if(string.Equals(target,Path.GetFullPath(input),StringComparison.OrdinalIgnoreCase))throw new IOException("Choose a new filename; the opened BIN is preserved."); if(File.Exists(target)&&References.Any(r=>Hash(File.ReadAllBytes(target))==r.Definition.bin_sha256))throw new IOException("Do not overwrite a registered source BIN."); byte[] ok=CorrectCopy(bytes); File.WriteAllBytes(target,ok); if(!File.ReadAllBytes(target).SequenceEqual(ok))throw new IOException("Saved file verification failed"); }
}
public static class Program {
  [STAThread]
  public static int Main(string[] args) {
    try {
      // The bundle is loaded before any switch is examined, so every mode fails with exit code 1
      // if the bundle is invalid.
      var library=new Library(AppDomain.CurrentDomain.BaseDirectory);
      if(args.Length>0) {
        if(args[0]=="--verify-bundle" && args.Length==1) { Console.WriteLine("Verified "+library.References.Count+" BIN/XDF pairs"); return 0; }
        if(args[0]=="--verify-resources" && args.Length==1) {
          using(Font body=Theme.Body(12),display=Theme.Display(32)) {
            if(!body.FontFamily.Name.Contains("Barlow") || !display.FontFamily.Name.Contains("Condensed")) throw new InvalidDataException("Embedded fonts missing");
            var assembly=Assembly.GetExecutingAssembly();
            using(var pinouts=assembly.GetManifestResourceStream("Xt660.Connections.json")) {
              using(var reader=new StreamReader(pinouts)) {
                var pins=new JavaScriptSerializer().Deserialize<PinData>(reader.ReadToEnd());
                // Exactly two families are required, with 26 slots for "early" and 34 for "late".
                if(pins.families.Count!=2 || pins.families["early"].slots.Length!=26 || pins.families["late"].slots.Length!=34) throw new InvalidDataException("Connector drawings missing");
              }
            }
            using(var s=assembly.GetManifestResourceStream("Xt660.Logo.png")) using(var image=Image.FromStream(s)) if(image.Width<1) throw new InvalidDataException("Logo missing");
            Console.WriteLine("Verified Yamaha logo, "+body.FontFamily.Name+", "+display.FontFamily.Name+", and both connector drawings.");
            return 0;
          }
        }
        if(args[0]=="--inspect" && args.Length==2) { Console.WriteLine(new JavaScriptSerializer().Serialize(library.Inspect(File.ReadAllBytes(args[1]),args[1]))); return 0; }
        if(args[0]=="--fix" && args.Length==3) { library.SaveCopy(File.ReadAllBytes(args[1]),args[1],args[2]); Console.WriteLine("Saved checksum 0xAA55"); return 0; }
        // Exit code 2 means the files differ and 0 means they are identical.
        if(args[0]=="--compare" && args.Length==3) { byte[] a=File.ReadAllBytes(args[1]),b=File.ReadAllBytes(args[2]); Console.WriteLine(MainWindow.Compare(a,b)); return a.SequenceEqual(b)?0:2; }
        throw new ArgumentException("Use --verify-bundle, --inspect FILE, --fix INPUT OUTPUT or --compare A B");
      }
      // Any exception in these modes is reported to stderr when arguments were given and in a
      // message box otherwise, and the exit code is 1.
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(true); Application.Run(new MainWindow(library)); return 0;
    } catch(Exception e) { if(args.Length>0) Console.Error.WriteLine(e.Message); else MessageBox.Show(e.Message,"XT660 Flash Tool",MessageBoxButtons.OK,MessageBoxIcon.Error); return 1; }
  }
}
public sealed class ComPort : IBytePort, IDisposable {
  readonly SerialPort port;
  // Mono's SerialPort sets the modem lines on open, which a pseudo-terminal (the socat pair that the
  // ECU stand-in serves) refuses; under Mono such a port is then read and written as a file.
  readonly FileStream tty; readonly Queue<byte> received=new Queue<byte>(); readonly byte[] chunk=new byte[4096]; System.Threading.Tasks.Task<int> pending;
  /// <summary>
  /// Opens the port at 9600 baud, 8 data bits, no parity, one stop bit and no handshake, then drops
  /// any bytes already buffered; if opening fails, the port is disposed before the exception is
  /// rethrown.
  /// </summary>
  public ComPort(string name) { port=new SerialPort(name,9600,Parity.None,8,StopBits.One){Handshake=Handshake.None,DtrEnable=false,RtsEnable=false,ReadTimeout=100,WriteTimeout=5000,ReadBufferSize=1<<14,WriteBufferSize=4096}; try { port.Open(); port.DiscardInBuffer(); } catch(IOException) when(Type.GetType("Mono.Runtime")!=null) { port.Dispose(); port=null; tty=new FileStream(name,FileMode.Open,FileAccess.ReadWrite,FileShare.ReadWrite,1); } catch { port.Dispose(); throw; } }
  public int Available { get { return port!=null ? port.BytesToRead : pending!=null && pending.IsCompleted ? Fill(0) : received.Count; } }
  public void Write(byte[] bytes) { if(port==null) { tty.Write(bytes,0,bytes.Length); tty.Flush(); } else port.Write(bytes,0,bytes.Length); }
  int Fill(int timeout) { if(pending==null) pending=tty.ReadAsync(chunk,0,chunk.Length); if(pending.Wait(timeout)) { foreach(byte b in chunk.Take(pending.Result)) received.Enqueue(b); pending=null; } return received.Count; }
  /// <summary>
  /// The timeout is clamped to at least 1 ms, and a timeout returns 0 bytes read instead of
  /// throwing.
  /// </summary>
  public int Read(byte[] bytes,int offset,int count,int timeout) { if(port==null) { int n=0; if(received.Count==0) Fill(Math.Max(1,timeout)); while(n<count && received.Count>0) bytes[offset+n++]=received.Dequeue(); return n; } port.ReadTimeout=Math.Max(1,timeout); try { return port.Read(bytes,offset,count); } catch(TimeoutException) { return 0; } }
  public void Dispose() { if(port!=null) port.Dispose(); else tty.Dispose(); }
}
}

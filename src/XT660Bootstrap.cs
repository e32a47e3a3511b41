/*
 * Backs up, compares and reprograms a 59392-byte flash image covering addresses 0x1800 through
 * 0xFFFF through a boot loader reached over a byte port. BootClient frames each command with a
 * length and a checksum and runs one exchange at a time under a lock. It works out on the first
 * exchange whether the adapter echoes sent bytes, and after any error it refuses all further
 * calls. Calls must run in order: Connect, then reads or PrepareProgramming, then EraseApplication
 * or ProgramBlock. FlashService reads the image twice, checks the boot and application against the
 * Library, saves and rereads a backup file, writes changed 2048-byte blocks and verifies
 * everything by readback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Xt660 {
/// <summary>
/// The echo field stays null until the first exchange settles it. Any exception inside Exchange
/// sets failed, which is never cleared, so a new client is needed after an error.
/// PrepareProgramming sets armed, and EraseApplication sets applicationErased.
/// </summary>
public sealed class BootClient:IDisposable{readonly IBytePort port;readonly Action<int> delay;readonly int timeoutScale;bool? echo;bool failed,entered,armed,applicationErased,disposed;readonly object gate=new object();
 public bool Connected{get{return entered && !failed && !disposed;}} public bool CableEcho{get{return echo==true;}}
 /// <summary>
 /// timeoutScale, from 1 to 1000, multiplies every exchange timeout. The delay action defaults to
 /// Thread.Sleep and is called with 40 ms before each request.
 /// </summary>
 public BootClient(IBytePort port,Action<int> delay=null,int timeoutScale=1){if(timeoutScale<1 || timeoutScale>1000)throw new ArgumentOutOfRangeException("timeoutScale");this.port=port;this.delay=delay ?? new Action<int>(Thread.Sleep);this.timeoutScale=timeoutScale;}
 /// <summary>
 /// The layout is command, parameter, big-endian total length, payload, then a final byte that
 /// brings the byte sum to 0 mod 256. Example: command 2, parameter 1, no payload gives n=5 and
 /// bytes 02 01 00 05, whose sum is 8, so the checksum is 0xF8. Payloads are limited to 2048 bytes.
 /// </summary>
 public static byte[] Frame(byte command,byte parameter,byte[] payload){if(command>15 || payload.Length+5>2053)throw new ArgumentException("Invalid boot frame.");int n=payload.Length+5;byte[] r=new byte[n];r[0]=command;r[1]=parameter;r[2]=(byte)(n>>8);r[3]=(byte)n;Buffer.BlockCopy(payload,0,r,4,payload.Length);r[n-1]=(byte)(-r.Sum(b=>(int)b));return r;}
 /// <summary>
 /// The deadline is counted on a stopwatch started before the request was written, so the timeout
 /// covers the whole exchange rather than each call. Each port read waits at most 100 ms, which
 /// lets cancellation be checked between reads.
 /// </summary>
 byte[] Exact(int length,Stopwatch clock,int timeout,CancellationToken cancel){byte[] data=new byte[length];int got=0;while(got<length){cancel.ThrowIfCancellationRequested();int remaining=timeout-(int)clock.ElapsedMilliseconds;if(remaining<=0)throw new TimeoutException("ECU reply timed out. No command was retried.");int n=port.Read(data,got,length-got,Math.Min(remaining,100));if(n<0 || n>length-got)throw new IOException("Invalid adapter read count.");got+=n;}return data;}
 /// <summary>
 /// The scaled timeout is computed with checked arithmetic, for example 3000 × 2 = 6000 ms. On the
 /// first exchange, the first 4 bytes read are compared with the request's first 4 to decide
 /// whether the adapter echoes. The reply must then pass these checks: length 5 to 2053, byte sum 0
 /// mod 256, same command, status 0, exactly payloadLength+5 bytes, and no bytes left over. The
 /// result is the payload without its checksum byte.
 /// </summary>
 byte[] Exchange(byte[] request,int payloadLength,int timeout,CancellationToken cancel){timeout=checked(timeout*timeoutScale);lock(gate){if(failed || disposed)throw new IOException("Connection is no longer usable. Reconnect the ECU.");try{cancel.ThrowIfCancellationRequested();delay(40);if(port.Available!=0)throw new IOException("Unexpected bytes before a request. Reconnect with the ECU powered off.");Stopwatch clock=Stopwatch.StartNew();port.Write(request);byte[] header;if(!echo.HasValue){header=Exact(4,clock,timeout,cancel);bool isEcho=header.SequenceEqual(request.Take(4));if(isEcho){if(!Exact(request.Length-4,clock,timeout,cancel).SequenceEqual(request.Skip(4)))throw new IOException("Adapter echo differs from the transmitted frame.");header=Exact(4,clock,timeout,cancel);}echo=isEcho;}else{if(echo.Value && !Exact(request.Length,clock,timeout,cancel).SequenceEqual(request))throw new IOException("Adapter echo differs from the transmitted frame.");header=Exact(4,clock,timeout,cancel);}int reply=(header[2]<<8)|header[3];if(reply<5 || reply>2053)throw new IOException("Invalid ECU reply length.");byte[] rest=Exact(reply-4,clock,timeout,cancel);if((header.Sum(b=>(int)b)+rest.Sum(b=>(int)b))%256!=0)throw new IOException("ECU reply checksum failed.");if(header[0]!=request[0] || header[1]!=0)throw new IOException("ECU rejected command "+request[0].ToString("X2")+" (reply "+header[0].ToString("X2")+", status "+header[1].ToString("X2")+").");if(reply!=payloadLength+5)throw new IOException("Unexpected ECU payload length.");if(port.Available!=0)throw new IOException("Unexpected extra bytes after ECU reply.");return rest.Take(payloadLength).ToArray();}catch{failed=true;entered=false;throw;}}}
 /// <summary>
 /// Sends the 16 profile bytes at offset 1808 with command 1, then command 2 with parameter 1.
 /// entered becomes true only after both succeed.
 /// </summary>
 public void Connect(byte[] knownBoot,CancellationToken cancel){if(entered || echo.HasValue)throw new InvalidOperationException("Start a fresh connection.");if(knownBoot.Length!=2048)throw new ArgumentException("Invalid boot profile.");Exchange(Frame(1,0,knownBoot.Skip(1808).Take(16).ToArray()),0,3000,cancel);Exchange(Frame(2,1,new byte[0]),0,3000,cancel);entered=true;}
 /// <summary>
 /// The mode indexes the reply length, and the address is sent big-endian. Example: mode 2 at
 /// 0xF600 reads 512 bytes ending at 0xF7FF, which is allowed because 0xF600+512 ≤ 65536.
 /// </summary>
 public byte[] Read(int address,int mode,CancellationToken cancel){if(!Connected)throw new IOException("Connect to the ECU first.");int[] lengths={2,16,512,2048,256,1024};if(mode<0 || mode>=lengths.Length || address<0 || address+lengths[mode]>65536)throw new ArgumentOutOfRangeException("address");return Exchange(Frame(3,(byte)mode,new[]{(byte)(address>>8),(byte)address}),lengths[mode],5000,cancel);}
 /// <summary>
 /// Makes 116 reads of 512 bytes each starting at 0x1800, so image offset k holds address 0x1800+k.
 /// Progress is reported as i+1 of 116.
 /// </summary>
 public byte[] ReadImage(Action<int,int> progress,CancellationToken cancel){byte[] image=new byte[59392];for(int i=0;i<image.Length/512;i++){byte[] part=Read(0x1800+i*512,2,cancel);Buffer.BlockCopy(part,0,image,i*512,512);if(progress!=null)progress(i+1,image.Length/512);}return image;}
 /// <summary>
 /// Clears applicationErased so that ProgramBlock uses command 9 until EraseApplication runs again.
 /// </summary>
 public void PrepareProgramming(CancellationToken cancel){if(!Connected)throw new IOException("Connect to the ECU first.");Exchange(Frame(5,1,new byte[]{0x08,0x20,0x5A,0xA5}),0,3000,cancel);armed=true;applicationErased=false;}
 public void EraseApplication(){if(!Connected || !armed)throw new InvalidOperationException("Programming has not been prepared.");Exchange(Frame(13,0,new byte[0]),0,15000,CancellationToken.None);applicationErased=true;}
 /// <summary>
 /// Accepted addresses are 2048-aligned blocks from 0x1800 to 0xF000, so the block at 0xF800 is
 /// never written. The parameter is the address high byte, for example 0x80 for 0x8000. Command 14
 /// is used after an erase and command 9 otherwise.
 /// </summary>
 public void ProgramBlock(int address,byte[] data){if(!Connected)throw new IOException("Connect to the ECU first.");if(!armed)throw new InvalidOperationException("Programming has not been prepared.");if(data.Length!=2048 || address<0x1800 || address+2048>0xF800 || address%2048!=0)throw new ArgumentException("Only aligned application blocks from 1800 through F7FF may be written.");if(address>=0x8000 && !applicationErased)throw new InvalidOperationException("Upper flash bank requires application erase and RAM-resident programming.");Exchange(Frame((byte)(applicationErased?14:9),(byte)(address>>8),data),0,15000,CancellationToken.None);}
 /// <summary>
 /// Once disposed is set, every later Exchange throws IOException.
 /// </summary>
 public void Dispose(){disposed=true;entered=false;port.Dispose();}
}
public sealed class FlashProgress{public string Message;public int Percent;public FlashProgress(string message,int percent){Message=message;Percent=percent;}}
/// <summary>
/// BackupPath is set once the backup file name is fixed. ProgrammingStarted turns true just before
/// an erase or a block write, which tells a caller whether the flash may already be altered when an
/// exception arrives.
/// </summary>
public sealed class FlashService{readonly Library library;readonly BootClient client;readonly Action<FlashProgress> progress;public string BackupPath{get;private set;} public bool ProgrammingStarted{get;private set;}
 public FlashService(Library library,BootClient client,Action<FlashProgress> progress){this.library=library;this.client=client;this.progress=progress ?? delegate{};}
 /// <summary>
 /// The first pass fills 0–50% and the second 50–100%. For example, read 58 of 116 in pass 2
 /// reports 75. The image is returned only if both passes are identical.
 /// </summary>
 public byte[] ReadVerified(CancellationToken cancel){progress(new FlashProgress("Reading backup — pass 1 of 2",0));byte[] first=client.ReadImage(delegate(int n,int total){progress(new FlashProgress("Reading backup — pass 1 of 2",n*50/total));},cancel);byte[] second=client.ReadImage(delegate(int n,int total){progress(new FlashProgress("Checking backup — pass 2 of 2",50+n*50/total));},cancel);if(!first.SequenceEqual(second))throw new IOException("The two ECU reads differ. No verified backup was saved.");return first;}
 /// <summary>
 /// The last 2048 bytes (offset 57344, address 0xF800) must equal the known boot. Both images must
 /// match a common application reference. CreateNew never overwrites an existing file, and the file
 /// is reread to confirm the backup. target keeps the baseline boot and takes its first 57344 bytes
 /// from prepared, starting at the offset of address 0x1800. If any changed block lies at or above
 /// 0x8000, for example offset 0x6800, all 28 blocks are erased and rewritten. Each write is
 /// followed by four 512-byte readbacks.
 /// </summary>
 public void Write(byte[] input,string backupDirectory){BackupPath=null;ProgrammingStarted=false;byte[] prepared=library.PrepareWrite(input);byte[] baseline=ReadVerified(CancellationToken.None);if(!baseline.Skip(57344).SequenceEqual(library.KnownBoot()))throw new InvalidDataException("The connected ECU boot is not supported. Nothing was written.");var app=library.References.Where(r=>library.MatchesApplication(baseline,r) && library.MatchesApplication(prepared,r)).ToList();if(app.Count==0)throw new InvalidDataException("The BIN does not match the connected ECU application. Nothing was written.");Directory.CreateDirectory(backupDirectory);string name="XT660-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8)+".bin";BackupPath=Path.Combine(backupDirectory,name);using(var stream=new FileStream(BackupPath,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(baseline,0,baseline.Length);stream.Flush(true);}if(!File.ReadAllBytes(BackupPath).SequenceEqual(baseline))throw new IOException("Backup file verification failed. Nothing was written.");byte[] target=(byte[])baseline.Clone();Buffer.BlockCopy(prepared,0x1800-Library.Base(prepared),target,0,57344);if(Library.Sum(target)!=0xAA55)throw new InvalidDataException("Prepared startup checksum failed. Nothing was written.");var blocks=new List<int>();for(int a=0;a<57344;a+=2048)if(!target.Skip(a).Take(2048).SequenceEqual(baseline.Skip(a).Take(2048)))blocks.Add(a);if(blocks.Count>0){client.PrepareProgramming(CancellationToken.None);if(blocks.Any(offset=>offset+0x1800>=0x8000)){ProgrammingStarted=true;progress(new FlashProgress("Erasing application; boot preserved",0));client.EraseApplication();blocks=Enumerable.Range(0,28).Select(n=>n*2048).ToList();}for(int b=0;b<blocks.Count;b++){int offset=blocks[b];ProgrammingStarted=true;progress(new FlashProgress("Writing "+(offset+0x1800).ToString("X4")+"–"+(offset+0x1FFF).ToString("X4"),b*100/blocks.Count));client.ProgramBlock(offset+0x1800,target.Skip(offset).Take(2048).ToArray());for(int v=0;v<4;v++){byte[] live=client.Read(offset+0x1800+v*512,2,CancellationToken.None);if(!live.SequenceEqual(target.Skip(offset+v*512).Take(512)))throw new IOException("Readback differs at "+(offset+0x1800+v*512).ToString("X4")+". Writing stopped.");}}}
 // The final readback also runs when no block changed. It compares the whole image, including the
 // boot bytes, against target and checks the sum.
 byte[] finalImage=client.ReadImage(delegate(int n,int total){progress(new FlashProgress("Verifying complete application and unchanged boot",n*100/total));},CancellationToken.None);if(!finalImage.SequenceEqual(target) || Library.Sum(finalImage)!=0xAA55)throw new IOException("Final readback verification failed.");progress(new FlashProgress(blocks.Count==0?"ECU already matches — verified":"Write complete — readback and checksum verified",100));}
}
}

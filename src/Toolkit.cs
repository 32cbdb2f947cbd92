/*
 * One build acts as five different tools, chosen by the running executable's file name, which
 * selects both the help text and the commands Main accepts. Main checks numeric arguments through
 * Limit and hands off to one worker per command. Workers write CSV rows to standard output and
 * send summaries and error messages to standard error, so redirected output stays parseable.
 * Exceptions travel up to Main, which prints the innermost message and returns 1. Num and Quote
 * are the shared CSV helpers, and --self-test checks DnsPacket and Num.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;

class Toolkit {
  /// <summary>
  /// Renaming the executable changes its behavior. A name that matches no case prints only the
  /// general help lines, and every command then ends in the "Invalid arguments" error.
  /// </summary>
  private static readonly string App = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
  /// <summary>
  /// Uses the invariant culture, so 1.25 prints as "1.25" even where the local decimal separator is
  /// a comma that would split a CSV column.
  /// </summary>
  private static string Num(double n)=>n.ToString("F2",CultureInfo.InvariantCulture);
  /// <summary>
  /// Doubles any embedded quote, so a"b becomes "a""b", which keeps commas and quotes inside a
  /// single CSV field.
  /// </summary>
  private static string Quote(string s)=>"\""+s.Replace("\"","\"\"")+"\"";
  /// <summary>
  /// Rejects non-integers and anything outside 1..max. With max 300, both "0" and "301" throw, and
  /// Main reports the message and exits with 1.
  /// </summary>
  private static int Limit(string s,int max){int v;if(!int.TryParse(s,out v)||v<1||v>max)throw new ArgumentException("Expected a number from 1 to "+max);return v;}
  private static void Help(){
    Console.WriteLine(App+" — VelleLix gaming/network utility\nRead-only diagnostics. No automatic network, registry or game modifications.\n");
    switch(App){
      case "NightRoute":Console.WriteLine("probe HOST [COUNT=20]     CSV latency, loss, jitter (max 300)\ntrace HOST [HOPS=20]      IPv4 ICMP route (max 30)\nICMP may be filtered. No VPN/relay or guaranteed latency reduction.");break;
      case "GamePulse":Console.WriteLine("list                     Process IDs and memory\nmonitor PID [SECONDS=30]  CSV CPU %, working set, private bytes\nCPU normalized across all logical processors. Does not measure FPS.");break;
      case "PacketScope":Console.WriteLine("connections              Local TCP endpoints and connection state\nlisteners                Local TCP/UDP listening endpoints\nconnect HOST PORT [N=5]   TCP handshake timing for one chosen endpoint\nNo packet payload interception; no port range scans.");break;
      case "ResolverRace":Console.WriteLine("system HOST [N=5]         Time the Windows DNS resolver (cache may apply)\nrace HOST DNS_IP...       Query each explicitly selected DNS server\nUDP A records, one request/server, 2-second timeout. Does not change DNS settings.");break;
      case "LinkWatch":Console.WriteLine("watch HOST [SECONDS=30]   CSV reachability and outage streak\nadapters                 Interface status and link speed\ntraffic [SECONDS=30]     Per-adapter bytes/sec and error counters");break;
    }
    Console.WriteLine("\n--help | --self-test\nSave CSV: "+App+".exe COMMAND > result.csv");
  }
  private static void Probe(string host,int count,bool watch){
    double[] v=new double[count];int n=0,lost=0,max=0;
    Console.WriteLine("timestamp,status,rtt_ms,outage_streak");
    using(var p=new Ping()){for(int i=0;i<count;i++){
      // lost is the current run of failed samples and resets on every success. max keeps the
      // longest run.
      try{var r=p.Send(host,1500);if(r.Status==IPStatus.Success){v[n++]=r.RoundtripTime;lost=0;}else lost++;
      // A non-success reply still writes a row, but its rtt column is empty. An exception from
      // Send, such as a host that cannot be resolved, counts toward the streak like a lost reply,
      // and its message goes to standard error.
      Console.WriteLine(DateTime.UtcNow.ToString("o")+","+r.Status+","+(r.Status==IPStatus.Success?r.RoundtripTime.ToString():"")+","+lost);}
      catch(Exception e){lost++;Console.WriteLine(DateTime.UtcNow.ToString("o")+",Error,,"+lost);Console.Error.WriteLine(e.Message);}
      // The longest streak is updated after every sample. There is no pause after the last sample,
      // and LinkWatch's watch mode spaces samples at 1 s instead of 200 ms.
      max=Math.Max(max,lost);if(i<count-1)Thread.Sleep(watch?1000:200);}}
    // Successful RTTs are packed at the front of v, with n counting them. Jitter is the mean
    // absolute difference between consecutive successes: q is v[i+1] compared with v[i]. For RTTs
    // 10, 14, 11 the gaps are 4 and 3, giving jitter 3.50 and mean 11.67.
    Console.Error.WriteLine("samples={0}; received={1}; loss={2}%; mean_ms={3}; jitter_ms={4}; max_outage_samples={5}",
      count,n,Num(100.0*(count-n)/count),n>0?Num(v.Take(n).Average()):"n/a",n>1?Num(v.Skip(1).Take(n-1).Select((q,i)=>Math.Abs(q-v[i])).Average()):"n/a",max);
  }
  /// <summary>
  /// Sends pings with TTL 1, 2, 3 and so on, with don't-fragment set. Routers along the path answer
  /// TtlExpired from their own address. If the host has no IPv4 address, First throws and Main
  /// reports it.
  /// </summary>
  private static void Trace(string host,int hops){
    IPAddress a=Dns.GetHostAddresses(host).First(x=>x.AddressFamily==AddressFamily.InterNetwork);
    Console.WriteLine("hop,status,address,rtt_ms");
    using(var p=new Ping())for(int i=1;i<=hops;i++){
      var sw=Stopwatch.StartNew();var r=p.Send(a,1500,new byte[32],new PingOptions(i,true));sw.Stop();
      // The time comes from the stopwatch around Send and is written only for TtlExpired or
      // Success. The loop stops at the first Success or after the hop limit.
      Console.WriteLine(i+","+r.Status+","+r.Address+","+((r.Status==IPStatus.TtlExpired||r.Status==IPStatus.Success)?sw.ElapsedMilliseconds.ToString():""));
      if(r.Status==IPStatus.Success)break;}
  }
  private static void Processes(){
    Console.WriteLine("pid,name,working_set_bytes");
    // Each Process object is disposed. A process that exits or refuses access while being read is
    // skipped without a row.
    foreach(var p in Process.GetProcesses().OrderBy(x=>x.ProcessName)){using(p){try{Console.WriteLine(p.Id+","+Quote(p.ProcessName)+","+p.WorkingSet64);}catch{}}}
  }
  private static void Monitor(int pid,int seconds){
    // cpu and pms hold the previous sample's processor time and wall time, so every row covers
    // roughly the last second only.
    using(var p=Process.GetProcessById(pid)){var wall=Stopwatch.StartNew();long pms=0;TimeSpan cpu=p.TotalProcessorTime;Console.WriteLine("timestamp,pid,cpu_percent,working_set_bytes,private_bytes");
      // Refresh is needed because Process caches its memory values. The exit check ends the run
      // early instead of failing.
      for(int i=0;i<seconds;i++){Thread.Sleep(1000);if(p.HasExited){Console.Error.WriteLine("Process exited.");break;}p.Refresh();long ms=wall.ElapsedMilliseconds;TimeSpan now=p.TotalProcessorTime;
        // CPU % is processor-time delta divided by wall delta, divided by the logical processor
        // count. For example, 500 ms over 1000 ms on 4 processors gives 12.50. Math.Max(1,…)
        // prevents division by zero.
        Console.WriteLine(DateTime.UtcNow.ToString("o")+","+pid+","+Num(100.0*(now-cpu).TotalMilliseconds/Math.Max(1,ms-pms)/Environment.ProcessorCount)+","+p.WorkingSet64+","+p.PrivateMemorySize64);cpu=now;pms=ms;}}
  }
  private static void Connections(bool listeners){
    var p=IPGlobalProperties.GetIPGlobalProperties();
    if(!listeners){Console.WriteLine("local,remote,state");foreach(var c in p.GetActiveTcpConnections())Console.WriteLine(Quote(c.LocalEndPoint.ToString())+","+Quote(c.RemoteEndPoint.ToString())+","+c.State);return;}
    Console.WriteLine("protocol,local");
    foreach(var l in p.GetActiveTcpListeners())Console.WriteLine("TCP,"+Quote(l.ToString()));
    foreach(var l in p.GetActiveUdpListeners())Console.WriteLine("UDP,"+Quote(l.ToString()));
  }
  private static void Connect(string host,int port,int count){
    Console.WriteLine("sample,status,handshake_ms");
    // Each sample uses a new client, so every row is a fresh handshake. The timer starts before
    // ConnectAsync, so it includes resolving HOST. A timeout row uses continue, which skips the
    // 250 ms pause. Wait wraps failures in an exception, and catch turns those into Failed rows.
    for(int i=0;i<count;i++){using(var c=new TcpClient()){var sw=Stopwatch.StartNew();try{var t=c.ConnectAsync(host,port);if(!t.Wait(2000)){Console.WriteLine((i+1)+",Timeout,");continue;}Console.WriteLine((i+1)+",Connected,"+Num(sw.Elapsed.TotalMilliseconds));}catch{Console.WriteLine((i+1)+",Failed,");}}if(i<count-1)Thread.Sleep(250);}
  }
  /// <summary>
  /// Builds a DNS query. The 12-byte header holds the ID big-endian, flags 0x0100 (recursion
  /// desired) and QDCOUNT 1. Non-ASCII names go through IdnMapping and a trailing dot is dropped.
  /// "example.com" gives 12 + 8 + 4 + 5 = 29 bytes, which the self-test checks.
  /// </summary>
  private static byte[] DnsPacket(string host,ushort id){
    host=new IdnMapping().GetAscii(host.TrimEnd('.'));if(host.Length>253)throw new ArgumentException("Domain too long");
    var p=new List<byte>{(byte)(id>>8),(byte)id,1,0,0,1,0,0,0,0,0,0};
    // An empty label, as in "a..b", or one longer than 63 bytes throws.
    foreach(var label in host.Split('.')){if(label.Length<1||label.Length>63)throw new ArgumentException("Invalid domain label");
      p.Add((byte)label.Length);
      p.AddRange(Encoding.ASCII.GetBytes(label));
    }
    // Adds the root terminator, then QTYPE 1 (A record) and QCLASS 1 (IN).
    p.AddRange(new byte[]{0,0,1,0,1});return p.ToArray();
  }
  /// <summary>
  /// Servers are queried one after another, each on its own socket with a 2 s receive timeout.
  /// IPAddress.Parse runs outside the try, so one malformed address aborts the whole run.
  /// </summary>
  private static void Race(string host,string[] servers){if(servers.Length>8)throw new ArgumentException("At most 8 selected resolvers");Console.WriteLine("resolver,status,time_ms,answer_count");
    // A reply counts only if it has at least 12 bytes, a matching ID and the response bit set. The
    // rcode is the low 4 bits of byte 3, and the answer count is bytes 6–7; for example, 0 and 2
    // mean 2 answers. A timeout arrives as a SocketException.
    foreach(var s in servers){var ip=IPAddress.Parse(s);ushort id=(ushort)new Random(Guid.NewGuid().GetHashCode()).Next(1,65536);var q=DnsPacket(host,id);using(var u=new UdpClient(ip.AddressFamily)){u.Client.ReceiveTimeout=2000;u.Connect(ip,53);var sw=Stopwatch.StartNew();try{u.Send(q,q.Length);IPEndPoint rep=null;var b=u.Receive(ref rep);if(b.Length<12||b[0]!=q[0]||b[1]!=q[1]||(b[2]&0x80)==0)throw new Exception("Invalid DNS reply");Console.WriteLine(s+",rcode_"+(b[3]&15)+","+Num(sw.Elapsed.TotalMilliseconds)+","+((b[6]<<8)|b[7]));}catch(Exception e){Console.WriteLine(s+","+Quote(e is SocketException?"Timeout or socket error":e.Message)+",,");}}}
  }
  /// <summary>
  /// Unlike Connect, a 5 s timeout here throws and ends the whole run. Addresses are joined with
  /// semicolons inside one quoted field.
  /// </summary>
  private static void SystemDns(string host,int count){Console.WriteLine("sample,time_ms,addresses");for(int i=0;i<count;i++){var sw=Stopwatch.StartNew();var t=Dns.GetHostAddressesAsync(host);if(!t.Wait(5000))throw new Exception("DNS timeout");Console.WriteLine((i+1)+","+Num(sw.Elapsed.TotalMilliseconds)+","+Quote(string.Join(";",t.Result.Select(x=>x.ToString()))));}}
  private static void Adapters(){Console.WriteLine("id,name,status,speed_bps");foreach(var a in NetworkInterface.GetAllNetworkInterfaces())Console.WriteLine(Quote(a.Id)+","+Quote(a.Name)+","+a.OperationalStatus+","+a.Speed);}
  /// <summary>
  /// Only adapters that are up at the start are followed, and their statistics at start become the
  /// baseline for the first interval.
  /// </summary>
  private static void Traffic(int seconds){var adapters=NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up).ToArray();var last=adapters.ToDictionary(n=>n.Id,n=>n.GetIPStatistics());var sw=Stopwatch.StartNew();long ms=0;Console.WriteLine("timestamp,adapter,received_bytes_per_second,sent_bytes_per_second,in_errors,out_errors");
    // Rate is byte delta divided by elapsed seconds: 250000 bytes over 1.25 s gives 200000.00. A
    // counter that goes backwards reports 0. The error columns are running totals, not per-second
    // values.
    for(int i=0;i<seconds;i++){Thread.Sleep(1000);long now=sw.ElapsedMilliseconds;double e=Math.Max(1,now-ms)/1000.0;foreach(var n in adapters){try{var s=n.GetIPStatistics();var o=last[n.Id];Console.WriteLine(DateTime.UtcNow.ToString("o")+","+Quote(n.Name)+","+Num(Math.Max(0,s.BytesReceived-o.BytesReceived)/e)+","+Num(Math.Max(0,s.BytesSent-o.BytesSent)/e)+","+s.IncomingPacketsWithErrors+","+s.OutgoingPacketsWithErrors);last[n.Id]=s;}catch(NetworkInformationException){}}ms=now;}
  }
  static int Main(string[] a){try{
    if(a.Length==0||a[0]=="--help"){Help();return 0;}
    // Self-test works under any executable name and needs no network access.
    if(a[0]=="--self-test"){var p=DnsPacket("example.com",0x1234);if(p.Length!=29||p[0]!=0x12)throw new Exception("DNS encoding failed");if(Num(1.25)!="1.25")throw new Exception("CSV culture failed");Console.WriteLine(App+" self-test OK");return 0;}
    var c=a[0];
    // NightRoute and ResolverRace need a host argument. Without one they fall through to the final
    // "Invalid arguments" error.
    if(App=="NightRoute"&&a.Length>=2){if(c=="probe")Probe(a[1],a.Length>2?Limit(a[2],300):20,false);else if(c=="trace")Trace(a[1],a.Length>2?Limit(a[2],30):20);else throw new ArgumentException("Unknown command");}
    else if(App=="GamePulse"){if(c=="list")Processes();else if(c=="monitor"&&a.Length>=2)Monitor(Limit(a[1],int.MaxValue),a.Length>2?Limit(a[2],3600):30);else throw new ArgumentException("Unknown command");}
    else if(App=="PacketScope"){if(c=="connections")Connections(false);else if(c=="listeners")Connections(true);else if(c=="connect"&&a.Length>=3)Connect(a[1],Limit(a[2],IPEndPoint.MaxPort),a.Length>3?Limit(a[3],30):5);else throw new ArgumentException("Unknown command");}
    else if(App=="ResolverRace"&&a.Length>=2){if(c=="system")SystemDns(a[1],a.Length>2?Limit(a[2],30):5);else if(c=="race"&&a.Length>=3)Race(a[1],a.Skip(2).ToArray());else throw new ArgumentException("Unknown command");}
    else if(App=="LinkWatch"){if(c=="watch"&&a.Length>=2)Probe(a[1],a.Length>2?Limit(a[2],3600):30,true);else if(c=="adapters")Adapters();else if(c=="traffic")Traffic(a.Length>1?Limit(a[1],3600):30);else throw new ArgumentException("Unknown command");}
    else throw new ArgumentException("Invalid arguments. Run --help.");
    // GetBaseException unwraps the exceptions that Wait wraps around failures, so the underlying
    // message is printed.
    return 0;}catch(Exception e){Console.Error.WriteLine(e.GetBaseException().Message);return 1;}}
}

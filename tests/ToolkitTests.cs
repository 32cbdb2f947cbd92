/*
 * Integration tests that start each tool's executable from the test output directory, pass it
 * arguments, and check its exit code, standard output and standard error. The tools write CSV to
 * standard output. Row checks drop the header line. Local conditions for each command to observe
 * are built inside the test: loopback listeners and clients, `sleep` child processes, a private
 * dnsmasq instance and a UDP sender.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Runs the five built programs as processes, the way a user runs them.
public class ToolkitTests {
  /// <summary>
  /// Standard error is read asynchronously while standard output is read to the end. Reading both
  /// in turn could deadlock if the child filled the stderr pipe while the test was still blocked on
  /// stdout. The result is a tuple, so a test can compare the whole outcome with a single
  /// `Assert.Equal`.
  /// </summary>
  static (int Code, string Out, string Err) Run(string app, params string[] args) {
    var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, app)) { RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (var a in args) info.ArgumentList.Add(a);
    using var p = Process.Start(info);
    var err = p.StandardError.ReadToEndAsync();
    var output = p.StandardOutput.ReadToEnd();
    p.WaitForExit();
    return (p.ExitCode, output, err.Result);
  }

  /// <summary>
  /// Splits on newlines, drops empty entries, then skips the header. For example,
  /// "h1,h2\n1,a\n2,b\n" gives ["1,a", "2,b"].
  /// </summary>
  static string[] Rows(string csv) => csv.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();

  static TcpListener Listen() {
    // Port 0 lets the OS pick a free port, so tests read the real port back from `LocalEndpoint`.
    var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    return listener;
  }

  [Theory]
  [InlineData("NightRoute", "probe HOST")]
  [InlineData("GamePulse", "monitor PID")]
  [InlineData("PacketScope", "connect HOST PORT")]
  [InlineData("ResolverRace", "race HOST DNS_IP")]
  [InlineData("LinkWatch", "traffic [SECONDS")]
  public void HelpAndSelfTest(string app, string command) {
    Assert.Contains(command, Run(app, "--help").Out);
    // Running with no arguments must also print the usage text.
    Assert.Contains(command, Run(app).Out);
    // Self-test must exit 0, print exactly that one line and leave stderr empty.
    Assert.Equal((0, app + " self-test OK\n", ""), Run(app, "--self-test"));
  }

  [Fact]
  public void ProbeLoopback() {
    var (code, output, err) = Run("NightRoute", "probe", "127.0.0.1", "3");
    Assert.Equal(0, code);
    Assert.Equal(3, Rows(output).Count(r => r.Contains(",Success,")));
    // The summary statistics go to stderr, not to the CSV on stdout.
    Assert.Contains("received=3; loss=0.00%", err);
  }

  [Fact]
  public void TraceLoopback() => Assert.StartsWith("1,Success,127.0.0.1,", Rows(Run("NightRoute", "trace", "127.0.0.1").Out)[0]);

  [Fact]
  public void ListShowsChild() {
    // The `sleep` child provides a known PID that stays alive while the list command runs.
    using var child = Process.Start("sleep", "30");
    Assert.Contains(Rows(Run("GamePulse", "list").Out), r => r.StartsWith(child.Id + ",\"sleep\","));
    child.Kill();
  }

  [Fact]
  public void MonitorChild() {
    using var child = Process.Start("sleep", "30");
    var rows = Rows(Run("GamePulse", "monitor", child.Id.ToString(), "2").Out);
    // The child is killed before the assertion, so a failing assert does not leave it running.
    child.Kill();
    Assert.Equal(2, rows.Count(r => r.Contains("," + child.Id + ",")));
  }

  [Fact]
  public void ConnectionsShowHeldConnection() {
    using var listener = Listen();
    // IPv4 is forced so the client's endpoint text has the same form as the loopback listener's.
    using var client = new TcpClient(AddressFamily.InterNetwork);
    // The connection is never accepted, but it still counts as established once the handshake
    // completes.
    client.Connect((IPEndPoint)listener.LocalEndpoint);
    Assert.Contains($"\"{client.Client.LocalEndPoint}\",\"{listener.LocalEndpoint}\",Established", Run("PacketScope", "connections").Out);
  }

  [Fact]
  public void ListenersShowListener() {
    using var listener = Listen();
    Assert.Contains($"TCP,\"{listener.LocalEndpoint}\"", Run("PacketScope", "listeners").Out);
  }

  [Fact]
  public void ConnectToListener() {
    using var listener = Listen();
    var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
    Assert.Equal(2, Rows(Run("PacketScope", "connect", "127.0.0.1", port, "2").Out).Count(r => r.Contains(",Connected,")));
  }

  [Fact]
  public void SystemResolvesLocalhost() {
    var rows = Rows(Run("ResolverRace", "system", "localhost", "2").Out);
    Assert.Equal(2, rows.Count(r => r.Contains("127.0.0.1")));
  }

  [Fact]
  public void RaceAgainstDnsmasq() {
    var info = new ProcessStartInfo("dnsmasq", "-k -C /dev/null --log-facility=- --listen-address=127.0.0.77 --bind-interfaces --no-resolv --no-hosts --host-record=race.test,10.0.0.1 --host-record=race.test,10.0.0.2") { RedirectStandardError = true };
    using var dnsmasq = Process.Start(info);
    dnsmasq.StandardError.ReadLine(); // the first log line comes once the socket is bound
    var rows = Rows(Run("ResolverRace", "race", "race.test", "127.0.0.77", "127.0.0.78").Out);
    dnsmasq.Kill();
    Assert.Matches(@"^127\.0\.0\.77,rcode_0,[\d.]+,2$", rows[0]);
    Assert.Equal("127.0.0.78,\"Timeout or socket error\",,", rows[1]);
  }

  [Fact]
  public void WatchLoopback() => Assert.Equal(2, Rows(Run("LinkWatch", "watch", "127.0.0.1", "2").Out).Count(r => r.Contains(",Success,")));

  [Fact]
  public void AdaptersListLoopback() => Assert.Contains("\"lo\",\"lo\",", Run("LinkWatch", "adapters").Out);

  [Fact]
  public void TrafficCountsLoopbackBytes() {
    using var udp = new UdpClient();
    using var stop = new CancellationTokenSource();
    // Sends a 1000-byte datagram to port 9 on loopback every 10 ms until cancelled, so the `lo`
    // counters rise during the two-second sample.
    var sender = Task.Run(() => { while (!stop.IsCancellationRequested) { udp.Send(new byte[1000], 1000, "127.0.0.1", 9); Thread.Sleep(10); } });
    var rows = Rows(Run("LinkWatch", "traffic", "2").Out).Where(r => r.Contains(",\"lo\",")).ToArray();
    stop.Cancel();
    sender.Wait();
    Assert.Equal(2, rows.Length);
    // The third column of each `lo` row must be a positive number, parsed with the invariant
    // culture.
    Assert.All(rows, r => Assert.True(double.Parse(r.Split(',')[2], CultureInfo.InvariantCulture) > 0));
  }

  [Theory]
  [InlineData("NightRoute", "probe 127.0.0.1 0", "Expected a number from 1 to 300")]
  [InlineData("LinkWatch", "watch 127.0.0.1 3601", "Expected a number from 1 to 3600")]
  [InlineData("GamePulse", "monitor x", "Expected a number from 1 to 2147483647")]
  [InlineData("PacketScope", "scan", "Unknown command")]
  [InlineData("ResolverRace", "race a.test 1 2 3 4 5 6 7 8 9", "At most 8 selected resolvers")]
  public void RefusesBadArguments(string app, string args, string message) => Assert.Equal((1, "", message + "\n"), Run(app, args.Split(' ')));

  [Fact]
  public void ProbeOfUnresolvableNameCountsOutage() {
    var (_, output, err) = Run("NightRoute", "probe", "nosuch.invalid", "2");
    // Cutting at the first comma removes the leading column. The last field rises 1, 2 as
    // consecutive outage samples accumulate.
    Assert.Equal(new[] { ",Error,,1", ",Error,,2" }, Rows(output).Select(r => r.Substring(r.IndexOf(','))));
    Assert.Contains("max_outage_samples=2", err);
  }

  [Fact]
  public void ConnectToClosedPortFails() {
    var listener = Listen();
    var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
    // Stopping the listener closes the port, so every connect attempt to it fails.
    listener.Stop();
    Assert.Equal(new[] { "1,Failed,", "2,Failed," }, Rows(Run("PacketScope", "connect", "127.0.0.1", port, "2").Out));
  }
}

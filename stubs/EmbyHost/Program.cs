// Stand-in for the Emby Server program: `EmbyHost [--port 8096] [--data ./.embyhost-data] [--library library.json]`
// starts the host on 127.0.0.1 and runs until Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;
using EmbyHost;

string Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

using var host = Host.Start(int.Parse(Arg("--port") ?? "8096"), Arg("--data") ?? ".embyhost-data", Arg("--library"));
host.Print($"EmbyHost: serving {host.BaseUrl} (data {Path.GetDirectoryName(host.Paths.DataPath)}, library {host.LibraryPath}); Ctrl+C stops");
var stop = new ManualResetEventSlim();
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
stop.Wait();

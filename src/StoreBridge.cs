/*
 * Runs as a helper process that connects back to a calling process over a named pipe and answers
 * line-based requests with one JSON frame of CPU temperature per request. Run checks the arguments
 * and confirms that the pipe server is the caller. It then loops on "sample" requests, asking
 * HostProtocol for diagnostics only when the driver service is running. Frame reduces the readings
 * to one temperature. A timer shares the sample start time with the loop and kills the process if
 * the caller exits, eight hours pass, or one sample runs past ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;
namespace PiscisSensorHost
{
    internal static class StoreBridge
    {
        [DllImport("kernel32.dll",SetLastError=true)] static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe,out uint serverPid);
        /// <summary>
        /// Requires exactly three arguments: the flag, a pipe name holding the caller's pid plus 32
        /// lowercase hex digits, and a positive pid; for pid 42 the name must start with
        /// PiscisInspector.Sensors.v1.42.
        /// </summary>
        internal static bool ValidArguments(string[] args,out int callerPid){callerPid=0;return args.Length==3 && args[0]=="--store-bridge" && int.TryParse(args[2],out callerPid) && callerPid>0 && Regex.IsMatch(args[1],@"\APiscisInspector\.Sensors\.v1\."+callerPid+@"\.[a-f0-9]{32}\z");}
        /// <summary>
        /// Exit codes: 2 bad arguments, 3 wrong pipe server, 4 unknown request, 5 oversized frame,
        /// 6 write timeout, 1 any exception, 0 for quit, end of input or loop end.
        /// </summary>
        public static int Run(string[] args){int callerPid;if(!ValidArguments(args,out callerPid))return 2;try{using(var caller=Process.GetProcessById(callerPid))using(var pipe=new NamedPipeClientStream(".",args[1],PipeDirection.InOut,PipeOptions.Asynchronous))
        {
            // The pipe server's pid must equal the caller pid, so a pipe of the same name created
            // by another process is refused.
            pipe.Connect(15000);uint server;if(!GetNamedPipeServerProcessId(pipe.SafePipeHandle,out server) || server!=(uint)callerPid || caller.HasExited)return 3;
            using(var protocol=new HostProtocol(delegate{return new SensorSession(true);},PawnIoPreflight.Check))
            {
                var serializer=new JavaScriptSerializer();
                // sample_started is -1 between samples, otherwise the elapsed milliseconds when a
                // sample began; the timer reads it every second, and an exception in the check
                // also kills the process.
                var session_time=Stopwatch.StartNew();var sample_started=-1L;using(var watchdog=new Timer(_=>{try{if(ShouldStop(caller.HasExited,session_time.ElapsedMilliseconds,Interlocked.Read(ref sample_started)))Process.GetCurrentProcess().Kill();}catch{Process.GetCurrentProcess().Kill();}},null,1000,1000)){ulong sequence=0;while(!caller.HasExited && session_time.Elapsed<TimeSpan.FromHours(8)){
                // A null request means end of stream, a timeout or a bad byte, and it ends the
                // session with 0.
                var request=ReadRequest(pipe,()=>!caller.HasExited && session_time.Elapsed<TimeSpan.FromHours(8));if(request==null || request=="quit")return 0;if(request!="sample")return 4;Interlocked.Exchange(ref sample_started,session_time.ElapsedMilliseconds);
                var running_status=RunningDriverStatus();
                DiagnosticEnvelope diagnostic;
                // The result of TryRespond is not checked; the response is cast directly.
                if(running_status==DiagnosticCodes.Available){object response;protocol.TryRespond("sample-diagnostics",out response);diagnostic=(DiagnosticEnvelope)response;}
                else diagnostic=new DiagnosticEnvelope(new SensorSample(Array.Empty<SensorReading>(),running_status),running_status);
                var frame=Frame(diagnostic,++sequence,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                // The limit of 2048 bytes counts the UTF-8 bytes and the trailing newline.
                var output=Encoding.UTF8.GetBytes(serializer.Serialize(frame)+"\n");if(output.Length>2048)return 5;
                if(!pipe.WriteAsync(output,0,output.Length).Wait(5000))return 6;pipe.Flush();
                // Resetting to -1 stops the watchdog from timing a finished sample.
                Interlocked.Exchange(ref sample_started,-1);
            }
            }
            return 0;
        }}
        }catch{return 1;}}
        /// <summary>
        /// Returns the preflight status unless it is Available, then maps Running to Available and
        /// any other state to Unavailable; exceptions go through ForException.
        /// </summary>
        static string RunningDriverStatus()
        {
            var availability=PawnIoPreflight.Check();if(availability!=DiagnosticCodes.Available)return availability;
            try{using(var controller=new ServiceController("PawnIO")){return controller.Status==ServiceControllerStatus.Running?DiagnosticCodes.Available:DiagnosticCodes.Unavailable;}}
            catch(Exception exception){return DiagnosticCodes.ForException(exception);}
        }
        /// <summary>
        /// With now 25000 and sampleStarted 14000 the gap is 11000, so it stops; -1 turns the
        /// sample limit off.
        /// </summary>
        internal static bool ShouldStop(bool callerExited,long now,long sampleStarted){return callerExited || now>=TimeSpan.FromHours(8).TotalMilliseconds || (sampleStarted>=0 && now-sampleStarted>10000);}
        static string ReadRequest(Stream pipe,Func<bool> keepWaiting)
        {
            // Accepts at most 15 printable ASCII bytes before a newline; after the first byte the
            // line must finish within 15 seconds, and keepWaiting is checked every second.
            var bytes=new List<byte>();var one=new byte[1];var time=Stopwatch.StartNew();
            while(bytes.Count<16){var read=pipe.ReadAsync(one,0,1);while(!read.Wait(1000)){if(!keepWaiting()||(bytes.Count>0&&time.ElapsedMilliseconds>15000))return null;}if(read.Result!=1)return null;if(one[0]==10)return Encoding.ASCII.GetString(bytes.ToArray());if(one[0]<32||one[0]>126)return null;if(bytes.Count==0)time.Restart();bytes.Add(one[0]);}return null;
        }
        internal static StoreSensorFrame Frame(DiagnosticEnvelope sample,ulong sequence,long sampledAt)
        {
            // Keeps CPU temperatures that are finite and in (0, 125], and drops distance, TjMax,
            // critical and margin sensors.
            var temperatures=sample.Readings.Where(row=>row.HardwareType.Equals("Cpu",StringComparison.OrdinalIgnoreCase)&&row.SensorType.Equals("Temperature",StringComparison.OrdinalIgnoreCase)&&!double.IsNaN(row.Value)&&!double.IsInfinity(row.Value)&&row.Value>0&&row.Value<=125&&!Regex.IsMatch(row.Name,"distance|t[\\s.-]*j[\\s.-]*max|critical|margin",RegexOptions.IgnoreCase)).ToList();
            var package=temperatures.Where(row=>row.Name.IndexOf("package",StringComparison.OrdinalIgnoreCase)>=0).ToList();var die=temperatures.Where(row=>Regex.IsMatch(row.Name,"tdie|tctl",RegexOptions.IgnoreCase)).ToList();var coreMax=temperatures.Where(row=>row.Name.IndexOf("core max",StringComparison.OrdinalIgnoreCase)>=0).ToList();var cores=temperatures.Where(row=>row.Name.IndexOf("core",StringComparison.OrdinalIgnoreCase)>=0&&!Regex.IsMatch(row.Name,"average|max",RegexOptions.IgnoreCase)).ToList();var average=temperatures.Where(row=>Regex.IsMatch(row.Name,"core.*average",RegexOptions.IgnoreCase)).ToList();
            // Takes the first group that is not empty; for example, with only Core #0 at 45 and
            // Core #1 at 52, cores wins and 52 is reported.
            var selected=package.Count>0?package:die.Count>0?die:coreMax.Count>0?coreMax:cores.Count>0?cores:average;
            // With no group, Available or Partial becomes Unavailable; core max and per-core
            // groups both report cpu_core_max.
            return new StoreSensorFrame{Sequence=sequence,SampledAtUtcMs=sampledAt,Status=selected.Count>0?sample.Status:(sample.Status==DiagnosticCodes.Available||sample.Status==DiagnosticCodes.Partial?DiagnosticCodes.Unavailable:sample.Status),PawnIoStatus=sample.PawnIoStatus,CpuCelsius=selected.Count>0?(double?)selected.Max(row=>row.Value):null,Metric=selected.Count==0?null:package.Count>0?"cpu_package":die.Count>0?"cpu_die":coreMax.Count>0||cores.Count>0?"cpu_core_max":"cpu_core_average"};
        }
    }
    /// <summary>
    /// Serialized as one JSON line per response, with the protocol version fixed at 1.
    /// </summary>
    internal sealed class StoreSensorFrame
    {
        public int ProtocolVersion{get{return 1;}}
        public ulong Sequence{get;set;}
        public long SampledAtUtcMs{get;set;}
        public string Status{get;set;}
        public string PawnIoStatus{get;set;}
        public double? CpuCelsius{get;set;}
        public string Metric{get;set;}
    }
}

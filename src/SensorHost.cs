/*
 * Runs a line-based sensor host. Main sends the process to the self-test, to the store bridge, or
 * to HostCommands.Run, which reads one request word per line and writes one JSON line for each
 * request it answers. HostProtocol creates a single ISensorSession on the first sample request and
 * keeps it between requests. It drops the session after any failure, so the next request opens a
 * new one. SampleDiagnostics, wrapped by UpdateVisitor, tracks which hardware updated in the
 * current pass and folds failures and invalid values into one status string. Exceptions are
 * reduced to the fixed codes in DiagnosticCodes, so their messages are not written to any
 * response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;

namespace PiscisSensorHost {
    /// <summary>
    /// Fixed status strings shared by SensorSample, both envelopes, the preflight check and the
    /// error output of Main.
    /// </summary>
    internal static class DiagnosticCodes {
        public const string Available = "available";
        public const string Partial = "partial";
        public const string Unavailable = "unavailable";
        public const string DependencyMissing = "dependency_missing";
        public const string AccessDenied = "access_denied";
        public const string Timeout = "timeout";
        public const string InvalidData = "invalid_data";
        public const string Error = "error";

        /// <summary>
        /// Maps by exception type only, testing the branches in order and ignoring the message. A
        /// plain Exception whose text says "access denied" still yields Error, and any type not
        /// listed falls through to Error.
        /// </summary>
        public static string ForException(Exception exception) {
            if (exception is UnauthorizedAccessException || exception is SecurityException) return AccessDenied;
            if (exception is DllNotFoundException || exception is FileNotFoundException) return DependencyMissing;
            if (exception is TimeoutException) return Timeout;
            if (exception is InvalidDataException || exception is FormatException) return InvalidData;
            return Error;
        }
    }

    /// <summary>
    /// Reports whether the key at ServiceRegistryPath exists under HKEY_LOCAL_MACHINE, and returns
    /// the answer as a DiagnosticCodes string rather than a bool or an exception.
    /// </summary>
    internal static class PawnIoPreflight {
        internal const string ServiceRegistryPath = @"SYSTEM\CurrentControlSet\Services\PawnIO";

        /// <summary>
        /// The overload that takes a delegate lets the self-tests substitute the registry probe.
        /// </summary>
        public static string Check() { return Check(IsRegistered); }

        internal static string Check(Func<bool> isRegistered) {
            // True gives Available and false gives DependencyMissing. Access exceptions give
            // AccessDenied and anything else gives Error, so Check does not throw. Unlike
            // ForException, a TimeoutException or FileNotFoundException raised here yields Error.
            try { return isRegistered() ? DiagnosticCodes.Available : DiagnosticCodes.DependencyMissing; }
            catch (UnauthorizedAccessException) { return DiagnosticCodes.AccessDenied; }
            catch (SecurityException) { return DiagnosticCodes.AccessDenied; }
            catch { return DiagnosticCodes.Error; }
        }

        private static bool IsRegistered() {
            // Opens the key read-only, and a missing key returns null, which means false. The
            // handle is disposed at once because only its presence matters.
            using (var key = Registry.LocalMachine.OpenSubKey(ServiceRegistryPath, false)) return key != null;
        }
    }

    /// <summary>
    /// Result of one read: the readings plus one status code, set either by
    /// SampleDiagnostics.Complete or by HostProtocol when the read throws.
    /// </summary>
    internal sealed class SensorSample {
        public IReadOnlyList<SensorReading> Readings { get; }
        public string Status { get; }
        public SensorSample(IReadOnlyList<SensorReading> readings, string status) { Readings = readings; Status = status; }
    }

    /// <summary>
    /// Response for sample-diagnostics. JavaScriptSerializer turns its four public properties into
    /// exactly the keys ProtocolVersion, Readings, Status and PawnIoStatus, and TestProtocol checks
    /// that the count is exactly four.
    /// </summary>
    internal sealed class DiagnosticEnvelope {
        /// <summary>
        /// A getter-only constant, 2 in both envelopes, which still appears in the serialized
        /// output.
        /// </summary>
        public int ProtocolVersion { get { return 2; } }
        public IReadOnlyList<SensorReading> Readings { get; }
        public string Status { get; }
        public string PawnIoStatus { get; }
        public DiagnosticEnvelope(SensorSample sample, string pawnIoStatus) {
            Readings = sample.Readings; Status = sample.Status; PawnIoStatus = pawnIoStatus;
        }
    }

    /// <summary>
    /// Two-key response, ProtocolVersion and PawnIoStatus, used by the dependencies request and by
    /// the --check-dependencies argument. Building it needs no sensor session.
    /// </summary>
    internal sealed class DependencyEnvelope {
        public int ProtocolVersion { get { return 2; } }
        public string PawnIoStatus { get; }
        public DependencyEnvelope(string pawnIoStatus) { PawnIoStatus = pawnIoStatus; }
    }

    /// <summary>
    /// Bookkeeping for one pass: BeginSample resets, TryUpdate marks a hardware identifier as
    /// current, and Complete turns what was collected into a status. The instance is reused across
    /// passes, so BeginSample must come first each time or the previous pass's failure and flags
    /// carry into the next status.
    /// </summary>
    internal sealed class SampleDiagnostics {
        /// <summary>
        /// Holds the identifiers whose update succeeded in this pass. Comparison is ordinal, so
        /// identifiers that differ only in case stay distinct.
        /// </summary>
        private readonly HashSet<string> _updatedHardware = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the first failure code of the pass; RecordFailure ignores later ones.
        /// </summary>
        private string _failure;
        private bool _invalidValue;

        public void BeginSample() {
            _updatedHardware.Clear();
            _failure = null;
            _invalidValue = false;
        }

        public bool HasCurrentSample(string identifier) { return _updatedHardware.Contains(identifier); }

        public void TryUpdate(string identifier, Action update) {
            // Removed before the attempt, so a failed update leaves the identifier absent even if
            // an earlier call in the same pass succeeded. Readers then skip that hardware's
            // sensors.
            _updatedHardware.Remove(identifier);
            try {
                update();
                // Reached only when update returns without throwing.
                _updatedHardware.Add(identifier);
            } catch (Exception exception) {
                RecordFailure(exception);
            }
        }

        public void RecordFailure(Exception exception) {
            // Keeps the first code. For example, AccessDenied followed by Timeout leaves
            // AccessDenied, as TestCurrentSample checks.
            if (_failure == null) _failure = DiagnosticCodes.ForException(exception);
        }

        public void RecordInvalidValue() { _invalidValue = true; }

        /// <summary>
        /// Does not reset anything, so a second call also reflects flags recorded since the first.
        /// With one reading and a recorded failure or invalid value, the status is Partial. With no
        /// readings it returns the failure code itself, otherwise InvalidData if only invalid
        /// values were seen, otherwise Unavailable.
        /// </summary>
        public SensorSample Complete(IReadOnlyList<SensorReading> readings) {
            var status = readings.Count > 0
                ? (_failure != null || _invalidValue ? DiagnosticCodes.Partial : DiagnosticCodes.Available)
                : (_failure ?? (_invalidValue ? DiagnosticCodes.InvalidData : DiagnosticCodes.Unavailable));
            return new SensorSample(readings, status);
        }
    }

    /// <summary>
    /// Answers single request words and owns at most one session. The session is created on first
    /// use and kept until a read fails or Dispose is called.
    /// </summary>
    internal sealed class HostProtocol : IDisposable {
        private readonly Func<ISensorSession> _createSession;
        private readonly Func<string> _checkDependencies;
        private ISensorSession _session;

        public HostProtocol(Func<ISensorSession> createSession, Func<string> checkDependencies) {
            _createSession = createSession;
            _checkDependencies = checkDependencies;
        }

        /// <summary>
        /// Matching is case-insensitive, and an unknown word returns false so the caller writes
        /// nothing. ping and dependencies never create a session. dependencies and
        /// sample-diagnostics call the dependency probe, while sample does not.
        /// </summary>
        public bool TryRespond(string request, out object response) {
            response = null;
            if (request.Equals("dependencies", StringComparison.OrdinalIgnoreCase)) {
                response = new DependencyEnvelope(_checkDependencies());
                return true;
            }
            if (request.Equals("ping", StringComparison.OrdinalIgnoreCase)) {
                // An empty array, so ping serializes to [] without touching any hardware.
                response = Array.Empty<SensorReading>();
                return true;
            }
            var diagnostic = request.Equals("sample-diagnostics", StringComparison.OrdinalIgnoreCase);
            if (!diagnostic && !request.Equals("sample", StringComparison.OrdinalIgnoreCase)) return false;

            // The probe runs before the session is created or read; TestProtocol checks this
            // through the recorded order "preflight" then "open".
            var dependency = diagnostic ? _checkDependencies() : null;
            SensorSample sample;
            try {
                // Creation is tried again on every request after a failure, because Dispose below
                // clears _session.
                if (_session == null) _session = _createSession();
                sample = _session.Read();
            } catch (Exception exception) {
                // Discards the session so a broken one is not reused. The exception survives only
                // as a code with an empty reading list: an UnauthorizedAccessException carrying a
                // path in its message yields access_denied and no path.
                Dispose();
                sample = new SensorSample(Array.Empty<SensorReading>(), DiagnosticCodes.ForException(exception));
            }
            // A plain sample returns only the readings array, so its status is lost: a failing
            // read serializes as [].
            response = diagnostic ? (object)new DiagnosticEnvelope(sample, dependency) : sample.Readings;
            return true;
        }

        public void Dispose() {
            // Clears the field before disposing, so a session whose Dispose throws is still
            // forgotten and a new one is created next time. Exceptions from session.Dispose are
            // swallowed, and repeated calls do nothing.
            var session = _session;
            _session = null;
            try { if (session != null) session.Dispose(); } catch { }
        }
    }

    internal static class HostCommands {
        /// <summary>
        /// Returns the process exit code: 0 for the dependency argument or a normal end, and 2 for
        /// any other arguments. createProtocol is called only on the request-loop path, so
        /// --check-dependencies never opens hardware.
        /// </summary>
        public static int Run(
            string[] args,
            Func<HostProtocol> createProtocol,
            Func<string> checkDependencies,
            TextReader input,
            TextWriter output) {
            var serializer = new JavaScriptSerializer();
            // Needs exactly this one argument; any extra argument falls through to the return of
            // 2.
            if (args.Length == 1 && args[0] == "--check-dependencies") {
                output.WriteLine(serializer.Serialize(new DependencyEnvelope(checkDependencies())));
                output.Flush();
                return 0;
            }
            if (args.Length != 0) return 2;
            // The using block disposes the protocol, and with it the session, on quit, at end of
            // input, or when the loop throws.
            using (var protocol = createProtocol()) {
                string request;
                // A null line at end of input ends the loop just like quit, and both paths return
                // 0.
                while ((request = input.ReadLine()) != null) {
                    if (request.Equals("quit", StringComparison.OrdinalIgnoreCase)) break;
                    object response;
                    if (protocol.TryRespond(request, out response)) {
                        output.WriteLine(serializer.Serialize(response));
                        // Flushed after every response, so each answer is written out before the
                        // next request is read.
                        output.Flush();
                    }
                }
                return 0;
            }
        }
    }

    /// <summary>
    /// In-process checks run by --diagnostics-self-test. Any failed Assert or unexpected exception
    /// stops the run, and only a fixed failure word is printed.
    /// </summary>
    internal static class DiagnosticsSelfTests {
        /// <summary>
        /// Counts the asserts evaluated and is reported on success. It is static, so repeated Run
        /// calls in one process keep adding to it.
        /// </summary>
        private static int _checks;

        public static int Run() {
            try {
                TestPreflight();
                TestExceptionCodes();
                TestCurrentSample();
                TestProtocol();
                TestDependencyCommand();
                TestDependencyRequest();
                TestStoreBridge();
                // The success line reports the count, while raw_values and private_paths are
                // written as literal false values.
                Console.WriteLine(new JavaScriptSerializer().Serialize(new {
                    result = "pass",
                    checks = _checks,
                    raw_values = false,
                    private_paths = false
                }));
                return 0;
            } catch {
                Console.Error.WriteLine("diagnostics_self_test_failed");
                return 1;
            }
        }

        /// <summary>
        /// Increments before checking, so the failing check is counted, but the count is then not
        /// printed.
        /// </summary>
        private static void Assert(bool condition) {
            _checks++;
            if (!condition) throw new InvalidOperationException();
        }

        /// <summary>
        /// Pins the registry path and the delegate overload's mapping, including that a plain
        /// Exception whose message says "access denied" still yields Error.
        /// </summary>
        private static void TestPreflight() {
            Assert(PawnIoPreflight.ServiceRegistryPath == @"SYSTEM\CurrentControlSet\Services\PawnIO");
            Assert(PawnIoPreflight.Check(() => true) == DiagnosticCodes.Available);
            Assert(PawnIoPreflight.Check(() => false) == DiagnosticCodes.DependencyMissing);
            Assert(PawnIoPreflight.Check(() => { throw new UnauthorizedAccessException("private"); }) == DiagnosticCodes.AccessDenied);
            Assert(PawnIoPreflight.Check(() => { throw new SecurityException("private"); }) == DiagnosticCodes.AccessDenied);
            Assert(PawnIoPreflight.Check(() => { throw new IOException("private"); }) == DiagnosticCodes.Error);
            Assert(PawnIoPreflight.Check(() => { throw new Exception("access denied"); }) == DiagnosticCodes.Error);
        }

        /// <summary>
        /// Expects Frame to pick the Cpu-type "CPU Package" value of 52 with metric cpu_package,
        /// over a Motherboard "CPU" reading and over "Core Max" and "Distance to TjMax", with NaN
        /// and 0 package readings following. It also expects a null value and Unavailable when only
        /// a Motherboard reading exists, and null for 126. AccessDenied should pass through, a "T
        /// Jmax" name should give null, and "CPU (Tctl/Tdie)" should map to cpu_die.
        /// </summary>
        private static void TestStoreBridge() {
            SensorReading Reading(string name, string hardware, double value) {
                return new SensorReading {
                    Name = name,
                    HardwareType = hardware,
                    SensorType = "Temperature",
                    Value = value
                };
            }

            int callerPid;
            // An arbitrary name is rejected, and the same accepted name with 124 in place of 123
            // is rejected too.
            Assert(StoreBridge.ValidArguments(new[] { "--store-bridge", "PiscisInspector.Sensors.v1.123.0123456789abcdef0123456789abcdef", "123" }, out callerPid) && callerPid == 123);
            Assert(!StoreBridge.ValidArguments(new[] { "--store-bridge", "arbitrary", "123" }, out callerPid));
            Assert(!StoreBridge.ValidArguments(new[] { "--store-bridge", "PiscisInspector.Sensors.v1.123.0123456789abcdef0123456789abcdef", "124" }, out callerPid));

            var preferred = StoreBridge.Frame(new DiagnosticEnvelope(new SensorSample(new[] {
                Reading("CPU", "Motherboard", 90),
                Reading("CPU Package", "Cpu", 52),
                Reading("Core Max", "Cpu", 49),
                Reading("Distance to TjMax", "Cpu", 80),
                Reading("CPU Package", "Cpu", double.NaN),
                Reading("CPU Package", "Cpu", 0)
            }, DiagnosticCodes.Available), DiagnosticCodes.Available), 1, 123);
            Assert(preferred.CpuCelsius == 52d && preferred.Metric == "cpu_package" && preferred.Sequence == 1);

            var missing = StoreBridge.Frame(new DiagnosticEnvelope(new SensorSample(new[] {
                Reading("CPU", "Motherboard", 85d)
            }, DiagnosticCodes.Available), DiagnosticCodes.Available), 2, 124);
            Assert(missing.CpuCelsius == null && missing.Metric == null && missing.Status == DiagnosticCodes.Unavailable);
            Assert(StoreBridge.Frame(new DiagnosticEnvelope(new SensorSample(new[] {
                Reading("CPU Package", "Cpu", 126d)
            }, DiagnosticCodes.Available), DiagnosticCodes.Available), 3, 125).CpuCelsius == null);

            var denied = StoreBridge.Frame(new DiagnosticEnvelope(new SensorSample(Array.Empty<SensorReading>(), DiagnosticCodes.AccessDenied), DiagnosticCodes.Available), 4, 126);
            Assert(denied.Status == DiagnosticCodes.AccessDenied && denied.CpuCelsius == null);

            Assert(StoreBridge.Frame(new DiagnosticEnvelope(new SensorSample(new[] {
                Reading("CPU Package T Jmax", "Cpu", 100)
            }, DiagnosticCodes.Available), DiagnosticCodes.Available), 5, 127).CpuCelsius == null);

            var amd = StoreBridge.Frame(new DiagnosticEnvelope(new SensorSample(new[] {
                Reading("CPU (Tctl/Tdie)", "Cpu", 55)
            }, DiagnosticCodes.Available), DiagnosticCodes.Available), 6, 128);
            Assert(amd.CpuCelsius == 55d && amd.Metric == "cpu_die");

            // ShouldStop expectations: false with false, 20000, -1; true with false, 20000, 0;
            // true with true, 100, -1.
            Assert(!StoreBridge.ShouldStop(false, 20000, -1));
            Assert(StoreBridge.ShouldStop(false, 20000, 0));
            Assert(StoreBridge.ShouldStop(true, 100, -1));
        }

        /// <summary>
        /// Covers every type branch of ForException and shows the message plays no part.
        /// </summary>
        private static void TestExceptionCodes() {
            Assert(DiagnosticCodes.ForException(new UnauthorizedAccessException("private")) == DiagnosticCodes.AccessDenied);
            Assert(DiagnosticCodes.ForException(new SecurityException("private")) == DiagnosticCodes.AccessDenied);
            Assert(DiagnosticCodes.ForException(new TimeoutException("private")) == DiagnosticCodes.Timeout);
            Assert(DiagnosticCodes.ForException(new DllNotFoundException("private")) == DiagnosticCodes.DependencyMissing);
            Assert(DiagnosticCodes.ForException(new FileNotFoundException("private")) == DiagnosticCodes.DependencyMissing);
            Assert(DiagnosticCodes.ForException(new InvalidDataException("private")) == DiagnosticCodes.InvalidData);
            Assert(DiagnosticCodes.ForException(new FormatException("private")) == DiagnosticCodes.InvalidData);
            Assert(DiagnosticCodes.ForException(new Exception("access denied private")) == DiagnosticCodes.Error);
        }

        /// <summary>
        /// Stub session that returns a fixed sample. The optional hooks let tests throw from Read
        /// or observe Dispose.
        /// </summary>
        private sealed class FakeSession : ISensorSession, IDisposable {
            private readonly SensorSample _sample;
            private readonly Action _read;
            private readonly Action _dispose;
            public FakeSession(SensorSample sample, Action read = null, Action dispose = null) {
                _sample = sample;
                _read = read;
                _dispose = dispose;
            }
            public SensorSample Read() {
                if (_read != null) _read();
                return _sample;
            }
            public void Dispose() { if (_dispose != null) _dispose(); }
        }

        private static void TestCurrentSample() {
            var diagnostics = new SampleDiagnostics();
            diagnostics.BeginSample();
            diagnostics.TryUpdate("cpu", () => { });
            Assert(diagnostics.HasCurrentSample("cpu"));
            Assert(diagnostics.Complete(new[] { new SensorReading { Value = 45d } }).Status == DiagnosticCodes.Available);

            diagnostics.BeginSample();
            // A failed cpu update next to a successful gpu update leaves only gpu current, so only
            // its reading is kept and the status is Partial.
            diagnostics.TryUpdate("cpu", () => { throw new UnauthorizedAccessException("private"); });
            diagnostics.TryUpdate("gpu", () => { });
            var retained = new List<SensorReading>();
            if (diagnostics.HasCurrentSample("cpu")) retained.Add(new SensorReading { Name = "old CPU", Value = 45d });
            if (diagnostics.HasCurrentSample("gpu")) retained.Add(new SensorReading { Name = "current GPU", Value = 51d });
            var partial = diagnostics.Complete(retained);
            Assert(!diagnostics.HasCurrentSample("cpu"));
            Assert(partial.Status == DiagnosticCodes.Partial && partial.Readings.Count == 1 && partial.Readings[0].Name == "current GPU");

            // Without BeginSample the earlier AccessDenied is still the first failure, so the new
            // Timeout is ignored and an empty Complete returns access_denied.
            diagnostics.TryUpdate("gpu", () => { throw new TimeoutException(); });
            Assert(!diagnostics.HasCurrentSample("gpu"));
            Assert(diagnostics.Complete(Array.Empty<SensorReading>()).Status == DiagnosticCodes.AccessDenied);

            diagnostics.BeginSample();
            Assert(!diagnostics.HasCurrentSample("gpu"));
            Assert(diagnostics.Complete(Array.Empty<SensorReading>()).Status == DiagnosticCodes.Unavailable);
            // RecordInvalidValue alone gives InvalidData with no readings and Partial with one
            // reading; BeginSample clears it back to Available.
            diagnostics.RecordInvalidValue();
            Assert(diagnostics.Complete(Array.Empty<SensorReading>()).Status == DiagnosticCodes.InvalidData);
            Assert(diagnostics.Complete(new[] { new SensorReading() }).Status == DiagnosticCodes.Partial);
            diagnostics.BeginSample();
            Assert(diagnostics.Complete(new[] { new SensorReading() }).Status == DiagnosticCodes.Available);
        }

        /// <summary>
        /// Counts factory and probe calls to show that ping costs nothing, that sample creates one
        /// session without probing, and that sample-diagnostics probes once and reuses the session.
        /// </summary>
        private static void TestProtocol() {
            var serializer = new JavaScriptSerializer();
            int created = 0, probes = 0;
            using (var protocol = new HostProtocol(() => {
                created++;
                return new FakeSession(new SensorSample(new[] { new SensorReading { Value = 42d } }, DiagnosticCodes.Available));
            }, () => { probes++; return DiagnosticCodes.DependencyMissing; })) {
                object response;
                Assert(protocol.TryRespond("ping", out response) && serializer.Serialize(response) == "[]");
                Assert(created == 0 && probes == 0);
                Assert(protocol.TryRespond("sample", out response) && serializer.Serialize(response).StartsWith("["));
                Assert(created == 1 && probes == 0);
                Assert(protocol.TryRespond("sample-diagnostics", out response));
                var diagnostic = (DiagnosticEnvelope)response;
                Assert(diagnostic.ProtocolVersion == 2 && diagnostic.Status == DiagnosticCodes.Available &&
                    diagnostic.PawnIoStatus == DiagnosticCodes.DependencyMissing);
                Assert(created == 1 && probes == 1);
                var dictionary = serializer.Deserialize<Dictionary<string, object>>(serializer.Serialize(diagnostic));
                // Exactly four keys, so a new public property on DiagnosticEnvelope changes the
                // wire shape and fails here.
                Assert(dictionary.Count == 4 && dictionary.ContainsKey("Readings") &&
                    dictionary.ContainsKey("ProtocolVersion") && dictionary.ContainsKey("Status") && dictionary.ContainsKey("PawnIoStatus"));

                var preflightOrder = new List<string>();
                using (var failing = new HostProtocol(() => {
                    preflightOrder.Add("open");
                    throw new UnauthorizedAccessException(@"private C:\Users\private\file");
                }, () => { preflightOrder.Add("preflight"); return DiagnosticCodes.Available; })) {
                    object redacted;
                    Assert(failing.TryRespond("sample-diagnostics", out redacted));
                    var json = serializer.Serialize(redacted);
                    Assert(preflightOrder.SequenceEqual(new[] { "preflight", "open" }));
                    Assert(((DiagnosticEnvelope)redacted).Status == DiagnosticCodes.AccessDenied &&
                        ((DiagnosticEnvelope)redacted).Readings.Count == 0);
                    // No text from the exception message may appear in the serialized envelope.
                    Assert(!json.Contains("private") && !json.Contains("Users"));
                    object readingsWithoutDiagnostic;
                    // After the failure a plain sample tries creation again, fails again, and
                    // serializes to [].
                    Assert(failing.TryRespond("sample", out readingsWithoutDiagnostic) && serializer.Serialize(readingsWithoutDiagnostic) == "[]");
                }

                bool disposed = false;
                using (var timeout = new HostProtocol(() => new FakeSession(null,
                    () => { throw new TimeoutException("private"); },
                    () => { disposed = true; }), () => DiagnosticCodes.Available)) {
                    object timeoutResponse;
                    Assert(timeout.TryRespond("sample-diagnostics", out timeoutResponse));
                    // A read timeout must dispose the session and report timeout.
                    Assert(((DiagnosticEnvelope)timeoutResponse).Status == DiagnosticCodes.Timeout && disposed);
                }
                using (var missingDependency = new HostProtocol(() => { throw new FileNotFoundException("private file"); }, () => DiagnosticCodes.Available)) {
                    object missingResponse;
                    Assert(missingDependency.TryRespond("sample-diagnostics", out missingResponse));
                    var missingDiagnostic = (DiagnosticEnvelope)missingResponse;
                    Assert(missingDiagnostic.Status == DiagnosticCodes.DependencyMissing &&
                        missingDiagnostic.PawnIoStatus == DiagnosticCodes.Available &&
                        !serializer.Serialize(missingDiagnostic).Contains("private"));
                }
            }
        }

        /// <summary>
        /// The protocol factory throws if called, so passing means --check-dependencies answered
        /// with a two-key envelope without building a protocol or reading input.
        /// </summary>
        private static void TestDependencyCommand() {
            int factories = 0, probes = 0;
            var output = new StringWriter();
            Assert(HostCommands.Run(
                new[] { "--check-dependencies" },
                () => { factories++; throw new InvalidOperationException("must not construct a protocol/session"); },
                () => { probes++; return PawnIoPreflight.Check(() => true); },
                new StringReader("sample\n"),
                output) == 0 && factories == 0 && probes == 1);
            var serializer = new JavaScriptSerializer();
            var dictionary = serializer.Deserialize<Dictionary<string, object>>(output.ToString());
            Assert(dictionary.Count == 2 && (int)dictionary["ProtocolVersion"] == 2 &&
                (string)dictionary["PawnIoStatus"] == DiagnosticCodes.Available);
            Assert(!dictionary.ContainsKey("Readings") && !dictionary.ContainsKey("Status"));
        }

        /// <summary>
        /// The same check for the in-protocol dependencies request: one probe, no session, and two
        /// keys only.
        /// </summary>
        private static void TestDependencyRequest() {
            int factories = 0, probes = 0;
            using (var protocol = new HostProtocol(() => {
                factories++; throw new InvalidOperationException("must not construct a session");
            }, () => { probes++; return PawnIoPreflight.Check(() => false); })) {
                object response;
                Assert(protocol.TryRespond("dependencies", out response));
                Assert(factories == 0 && probes == 1);
                var serializer = new JavaScriptSerializer();
                var dictionary = serializer.Deserialize<Dictionary<string, object>>(serializer.Serialize(response));
                Assert(dictionary.Count == 2 && (int)dictionary["ProtocolVersion"] == 2 &&
                    (string)dictionary["PawnIoStatus"] == DiagnosticCodes.DependencyMissing);
                Assert(!dictionary.ContainsKey("Readings") && !dictionary.ContainsKey("Status"));
            }
        }
    }

    /// <summary>
    /// One serialized reading. String fields default to empty rather than null.
    /// </summary>
    internal sealed class SensorReading {
        public string Name { get; set; } = string.Empty;
        public string Identifier { get; set; } = string.Empty;
        public string Parent { get; set; } = string.Empty;
        public string HardwareType { get; set; } = string.Empty;
        public string SensorType { get; set; } = string.Empty;
        public double Value { get; set; }
        public string Source { get; set; } = "librehardwaremonitor";
    }

    /// <summary>
    /// Visitor that updates each hardware node and its subhardware once per pass. It records
    /// per-identifier success in its own SampleDiagnostics, which SensorSession then queries before
    /// collecting sensors.
    /// </summary>
    internal sealed class UpdateVisitor : IVisitor {
        private readonly SampleDiagnostics _diagnostics = new SampleDiagnostics();

        public void BeginSample() { _diagnostics.BeginSample(); }
        /// <summary>
        /// Uses the identifier's string form, the same key VisitHardware passes to TryUpdate.
        /// </summary>
        public bool HasCurrentSample(IHardware hardware) { return _diagnostics.HasCurrentSample(hardware.Identifier.ToString()); }
        public void RecordFailure(Exception exception) { _diagnostics.RecordFailure(exception); }
        public void RecordInvalidValue() { _diagnostics.RecordInvalidValue(); }
        public SensorSample Complete(IReadOnlyList<SensorReading> readings) { return _diagnostics.Complete(readings); }

        public void VisitComputer(IComputer computer) {
            computer.Traverse(this);
        }
        public void VisitHardware(IHardware hardware) {
            // TryUpdate already catches failures from Update, so the outer catch covers anything
            // thrown outside it, such as reading Identifier.
            try { _diagnostics.TryUpdate(hardware.Identifier.ToString(), hardware.Update); }
            catch (Exception exception) { _diagnostics.RecordFailure(exception); }
            // Each child has its own try, so one failing child does not stop its siblings.
            foreach (var sub in hardware.SubHardware) {
                try { sub.Accept(this); }
                catch (Exception exception) { _diagnostics.RecordFailure(exception); }
            }
        }
        /// <summary>
        /// Sensors and parameters need no work here; their values are read after the pass.
        /// </summary>
        public void VisitSensor(ISensor sensor) { }
        public void VisitParameter(IParameter parameter) { }
    }

    internal static class Program {
        /// <summary>
        /// The self-test and store-bridge paths are checked before the console encodings are set to
        /// UTF-8, so they run with the defaults. Everything else goes through HostCommands with a
        /// real SensorSession and the registry preflight.
        /// </summary>
        static int Main(string[] args) {
            if (args.Length == 1 && args[0] == "--diagnostics-self-test") return DiagnosticsSelfTests.Run();
            if (args.Length > 0 && args[0] == "--store-bridge") return StoreBridge.Run(args);
            Console.InputEncoding = Encoding.UTF8;
            Console.OutputEncoding = Encoding.UTF8;
            try {
                return HostCommands.Run(
                    args,
                    () => new HostProtocol(() => new SensorSession(), PawnIoPreflight.Check),
                    PawnIoPreflight.Check,
                    Console.In,
                    Console.Out);
            } catch (Exception exception) {
                // Only the code goes to standard error, not the message, and the exit code is 1.
                Console.Error.WriteLine(DiagnosticCodes.ForException(exception));
                return 1;
            }
        }
    }
}

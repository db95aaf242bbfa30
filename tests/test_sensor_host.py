"""Drives the built SensorHost.exe under mono as its callers do. Mono writes a UTF-8 byte order mark before the
first console output once the host sets Console.OutputEncoding; utf-8-sig drops it."""
import json
import os
import subprocess
import sys
import tempfile
import unittest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
sys.path.insert(0, os.path.join(ROOT, "stubs"))
import store_caller  # noqa: E402


class SensorHostTest(unittest.TestCase):
    def setUp(self):
        registry = tempfile.TemporaryDirectory()
        self.addCleanup(registry.cleanup)
        self.registry = registry.name
        os.environ["MONO_REGISTRY_PATH"] = self.registry
        os.environ["HWMON_ROOT"] = os.path.join(ROOT, "stubs", "hwmon")

    def host(self, *args, stdin=""):
        done = subprocess.run(["mono", store_caller.EXE, *args], input=stdin, capture_output=True,
                              encoding="utf-8-sig", timeout=60)
        return done.returncode, done.stdout

    def test_self_test_passes(self):
        code, out = self.host("--diagnostics-self-test")
        self.assertEqual((code, json.loads(out)["result"]), (0, "pass"))

    def test_check_dependencies_follows_the_driver_key(self):
        self.assertEqual(self.host("--check-dependencies"),
                         (0, '{"ProtocolVersion":2,"PawnIoStatus":"dependency_missing"}\n'))
        os.makedirs(os.path.join(self.registry, "LocalMachine", "system", "currentcontrolset", "services", "pawnio"))
        self.assertEqual(json.loads(self.host("--check-dependencies")[1])["PawnIoStatus"], "available")

    def test_line_host_answers_each_request(self):
        code, out = self.host(stdin="ping\nsample\nsample-diagnostics\ndependencies\nunknown\nquit\nping\n")
        ping, sample, diagnostic, dependencies = map(json.loads, out.splitlines())
        self.assertEqual((code, ping), (0, []))
        values = {(row["HardwareType"], row["SensorType"], row["Name"]): row["Value"] for row in sample}
        self.assertEqual(values[("Cpu", "Temperature", "Package id 0")], 52)
        self.assertEqual(values[("Storage", "Temperature", "Composite")], 38.5)
        self.assertIn(("Cpu", "Load", "CPU Total"), values)
        self.assertEqual((diagnostic["Status"], diagnostic["PawnIoStatus"]), ("available", "dependency_missing"))
        self.assertEqual(dependencies, {"ProtocolVersion": 2, "PawnIoStatus": "dependency_missing"})

    def test_other_arguments_exit_2_silently(self):
        self.assertEqual(self.host("--unknown"), (2, ""))

    def test_store_bridge_frames_and_error_exits(self):
        frames, code = store_caller.run(["sample", "sample", "quit"])
        frames = [json.loads(frame) for frame in frames]
        self.assertEqual(code, 0)
        self.assertEqual([frame["Sequence"] for frame in frames], [1, 2])
        for frame in frames:
            self.assertEqual((frame["ProtocolVersion"], frame["Status"], frame["PawnIoStatus"], frame["CpuCelsius"]),
                             (1, "dependency_missing", "dependency_missing", None))
        self.assertEqual(store_caller.run(["sample"], caller_pid=os.getppid()), ([], 3))
        self.assertEqual(store_caller.run(["status"]), ([], 4))
        self.assertEqual(store_caller.run(["sample"], name="PiscisInspector.Sensors.v1.1.abc"), ([], 2))


if __name__ == "__main__":
    unittest.main()

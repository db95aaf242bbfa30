// Stand-in for the LibreHardwareMonitorLib package, which the NuGet registry here does not serve. It has only
// the members that the sensor host calls and reads this machine's own sensors: temperatures from the kernel's
// hwmon folder (/sys/class/hwmon, or the folder named by HWMON_ROOT), CPU load from /proc/stat.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware {
    /// <summary>
    /// Only Temperature and Load exist in this stub, while the library's SensorType has many more
    /// members, such as Voltage, Clock and Fan, so the numeric values differ from it as well.
    /// </summary>
    public enum SensorType { Temperature, Load }

    /// <summary>
    /// The library's HardwareType also has members such as Memory, SuperIO and Network. In this
    /// stub, any chip whose driver is not a known CPU, GPU or storage driver counts as Motherboard.
    /// </summary>
    public enum HardwareType { Cpu, Motherboard, GpuAmd, GpuNvidia, GpuIntel, Storage }

    public interface IVisitor {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IParameter { }

    public interface IComputer {
        void Accept(IVisitor visitor);
        void Traverse(IVisitor visitor);
    }

    public interface IHardware {
        Identifier Identifier { get; }
        string Name { get; }
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public interface ISensor {
        string Name { get; }
        Identifier Identifier { get; }
        SensorType SensorType { get; }
        float? Value { get; }
    }

    /// <summary>
    /// A path such as /cpu/0/temperature/1, unique per hardware and per sensor.
    /// </summary>
    public sealed class Identifier {
        private readonly string _path;
        internal Identifier(string path) { _path = path; }
        public override string ToString() { return _path; }
    }

    public sealed class Computer : IComputer {
        private readonly List<IHardware> _hardware = new List<IHardware>();

        /// <summary>
        /// These flags are read only in Open, so setting one afterwards changes nothing here. The
        /// library instead adds or removes that hardware at once when the computer is already open.
        /// </summary>
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public IList<IHardware> Hardware { get { return _hardware; } }

        /// <summary>
        /// Each hwmonN folder is a chip named by its driver; the CPU chips make up the one Cpu hardware, which
        /// also carries the load sensors, and every other chip is a hardware of its own.
        /// </summary>
        public void Open() {
            var root = Environment.GetEnvironmentVariable("HWMON_ROOT");
            if (string.IsNullOrEmpty(root)) root = "/sys/class/hwmon";
            var cpu = IsCpuEnabled ? new Chip(HardwareType.Cpu, CpuName(), "/cpu/0") : null;
            if (cpu != null) _hardware.Add(cpu);
            var chips = Directory.Exists(root) ? Directory.GetDirectories(root, "hwmon*") : new string[0];
            foreach (var folder in chips.OrderBy(Number)) {
                var driver = File.ReadAllText(Path.Combine(folder, "name")).Trim();
                var type = TypeOf(driver);
                if (!IsEnabled(type)) continue;
                var chip = type == HardwareType.Cpu ? cpu : null;
                if (chip == null) {
                    var index = _hardware.Count(hardware => hardware.HardwareType == type);
                    chip = new Chip(type, driver, "/" + type.ToString().ToLowerInvariant() + "/" + index);
                    _hardware.Add(chip);
                }
                chip.AddTemperatures(folder);
            }
            if (cpu != null) cpu.AddLoads();
        }

        public void Close() { _hardware.Clear(); }

        public void Accept(IVisitor visitor) { visitor.VisitComputer(this); }

        public void Traverse(IVisitor visitor) {
            foreach (var hardware in _hardware.ToArray()) hardware.Accept(visitor);
        }

        private bool IsEnabled(HardwareType type) {
            switch (type) {
                case HardwareType.Cpu: return IsCpuEnabled;
                case HardwareType.Motherboard: return IsMotherboardEnabled;
                case HardwareType.Storage: return IsStorageEnabled;
                default: return IsGpuEnabled;
            }
        }

        private static HardwareType TypeOf(string driver) {
            switch (driver) {
                case "coretemp": case "k10temp": case "zenpower": return HardwareType.Cpu;
                case "amdgpu": case "radeon": return HardwareType.GpuAmd;
                case "nouveau": return HardwareType.GpuNvidia;
                case "i915": return HardwareType.GpuIntel;
                case "nvme": case "drivetemp": return HardwareType.Storage;
                default: return HardwareType.Motherboard;
            }
        }

        private static string CpuName() {
            var line = File.ReadLines("/proc/cpuinfo").FirstOrDefault(text => text.StartsWith("model name", StringComparison.Ordinal));
            return line == null ? "CPU" : line.Substring(line.IndexOf(':') + 1).Trim();
        }

        internal static int Number(string path) {
            var digits = new string(Path.GetFileName(path).Where(char.IsDigit).ToArray());
            return digits.Length == 0 ? 0 : int.Parse(digits, CultureInfo.InvariantCulture);
        }
    }

    internal sealed class Chip : IHardware {
        private readonly List<Sensor> _sensors = new List<Sensor>();

        public Chip(HardwareType type, string name, string identifier) {
            HardwareType = type;
            Name = name;
            Identifier = new Identifier(identifier);
        }

        public Identifier Identifier { get; }
        public string Name { get; }
        public HardwareType HardwareType { get; }
        public ISensor[] Sensors { get { return _sensors.ToArray(); } }
        /// <summary>
        /// This is always empty in this stub. In the library, a motherboard lists its Super I/O
        /// chips as sub-hardware.
        /// </summary>
        public IHardware[] SubHardware { get { return new IHardware[0]; } }

        public void AddTemperatures(string folder) {
            foreach (var input in Directory.GetFiles(folder, "temp*_input").OrderBy(Computer.Number)) {
                var label = input.Substring(0, input.Length - "input".Length) + "label";
                var name = File.Exists(label) ? File.ReadAllText(label).Trim() : "Temperature #" + Computer.Number(input);
                var count = _sensors.Count(sensor => sensor.SensorType == SensorType.Temperature) + 1;
                _sensors.Add(new Sensor(name, Identifier + "/temperature/" + count, SensorType.Temperature) { Input = input });
            }
        }

        /// <summary>
        /// One load sensor for each cpu line of /proc/stat: the first is the total, the rest the cores.
        /// </summary>
        public void AddLoads() {
            var lines = ReadStat().Keys.ToList();
            for (var index = 0; index < lines.Count; index++) {
                var name = index == 0 ? "CPU Total" : "CPU Core #" + index;
                _sensors.Add(new Sensor(name, Identifier + "/load/" + index, SensorType.Load) { StatLine = lines[index] });
            }
        }

        /// <summary>
        /// Re-reads every input; a file that cannot be read or parsed throws. A load is the busy share of the
        /// ticks since the previous update, so it stays null until the second one.
        /// </summary>
        public void Update() {
            var stat = _sensors.Any(sensor => sensor.StatLine != null) ? ReadStat() : null;
            foreach (var sensor in _sensors) {
                if (sensor.Input != null) {
                    sensor.Value = int.Parse(File.ReadAllText(sensor.Input).Trim(), CultureInfo.InvariantCulture) / 1000f;
                    continue;
                }
                var ticks = stat[sensor.StatLine];
                var idle = ticks[3] + (ticks.Length > 4 ? ticks[4] : 0);
                var total = ticks.Take(8).Sum();
                if (sensor.Total > 0 && total > sensor.Total) sensor.Value = 100f * (1f - (float)(idle - sensor.Idle) / (total - sensor.Total));
                sensor.Idle = idle;
                sensor.Total = total;
            }
        }

        public void Accept(IVisitor visitor) { visitor.VisitHardware(this); }

        private static Dictionary<string, long[]> ReadStat() {
            var stat = new Dictionary<string, long[]>();
            foreach (var line in File.ReadLines("/proc/stat").Where(text => text.StartsWith("cpu", StringComparison.Ordinal))) {
                var fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                stat[fields[0]] = fields.Skip(1).Select(field => long.Parse(field, CultureInfo.InvariantCulture)).ToArray();
            }
            return stat;
        }
    }

    internal sealed class Sensor : ISensor {
        public Sensor(string name, string identifier, SensorType type) {
            Name = name;
            Identifier = new Identifier(identifier);
            SensorType = type;
        }

        public string Name { get; }
        public Identifier Identifier { get; }
        public SensorType SensorType { get; }
        public float? Value { get; set; }
        public string Input { get; set; }
        public string StatLine { get; set; }
        public long Idle { get; set; }
        public long Total { get; set; }
    }
}

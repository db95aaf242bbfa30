/*
 * Wraps one LibreHardwareMonitor Computer: the constructor opens it and runs two warm-up passes.
 * Each Read updates every hardware node through UpdateVisitor, then collects temperature and load
 * readings from only the nodes that updated in that pass. Failures at any level are recorded on
 * the visitor rather than thrown, so Read returns a SensorSample whose status reflects them.
 */
using System;
using System.Collections.Generic;

namespace PiscisSensorHost {
    internal sealed class SensorSession : ISensorSession, IDisposable {
        private readonly LibreHardwareMonitor.Hardware.Computer _computer = new LibreHardwareMonitor.Hardware.Computer {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMotherboardEnabled = true,
            IsStorageEnabled = true
        };
        private readonly UpdateVisitor _visitor = new UpdateVisitor();
        private bool _disposed;

        /// <summary>
        /// cpuOnly turns the other hardware groups off before Open. If Open or the warm-up throws,
        /// the computer is closed and the original exception is rethrown.
        /// </summary>
        public SensorSession(bool cpuOnly = false) {
            if (cpuOnly) {
                _computer.IsGpuEnabled = false;
                _computer.IsMotherboardEnabled = false;
                _computer.IsStorageEnabled = false;
            }
            try {
                _computer.Open();
                WarmUp();
            } catch {
                try { _computer.Close(); }
                catch { }
                throw;
            }
        }

        private void WarmUp() {
            // Two update passes 100 ms apart whose results are discarded, so the first real Read
            // follows earlier updates.
            for (var index = 0; index < 2; index++) {
                _visitor.BeginSample();
                _computer.Accept(_visitor);
                System.Threading.Thread.Sleep(100);
            }
        }

        public SensorSample Read() {
            ThrowIfDisposed();
            _visitor.BeginSample();
            // Each top-level node gets its own try, so one failing node does not stop the others
            // from updating.
            foreach (var hardware in _computer.Hardware) {
                try { hardware.Accept(_visitor); }
                catch (Exception exception) { _visitor.RecordFailure(exception); }
            }
            var readings = new List<SensorReading>();
            foreach (var hardware in _computer.Hardware) {
                try { AddReadings(hardware, readings, _visitor); }
                catch (Exception exception) { _visitor.RecordFailure(exception); }
            }
            return _visitor.Complete(readings);
        }

        public void Dispose() {
            // Calling it again does nothing. A Read after Dispose throws ObjectDisposedException,
            // which ForException maps to Error.
            if (_disposed) return;
            _disposed = true;
            _computer.Close();
        }

        private static void AddReadings(LibreHardwareMonitor.Hardware.IHardware hardware, ICollection<SensorReading> readings, UpdateVisitor visitor) {
            // Hardware whose update failed in this pass contributes no sensors, but its
            // subhardware is still walked below, because each child has its own identifier.
            foreach (var sensor in visitor.HasCurrentSample(hardware) ? hardware.Sensors : Array.Empty<LibreHardwareMonitor.Hardware.ISensor>()) {
                try {
                    if ((sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature &&
                        sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Load) ||
                        sensor.Value == null) continue;
                    float value = sensor.Value.GetValueOrDefault();
                    // NaN or infinite values are dropped and only flag the sample, which makes the
                    // status Partial or InvalidData.
                    if (float.IsNaN(value) || float.IsInfinity(value)) {
                        visitor.RecordInvalidValue();
                        continue;
                    }
                    readings.Add(new SensorReading {
                        Name = sensor.Name,
                        Identifier = sensor.Identifier.ToString(),
                        Parent = $"{hardware.HardwareType}|{hardware.Name}|{hardware.Identifier}",
                        HardwareType = hardware.HardwareType.ToString(),
                        SensorType = sensor.SensorType.ToString(),
                        Value = value
                    });
                } catch (Exception exception) {
                    visitor.RecordFailure(exception);
                }
            }
            foreach (var sub in hardware.SubHardware) {
                try { AddReadings(sub, readings, visitor); }
                catch (Exception exception) { visitor.RecordFailure(exception); }
            }
        }

        private void ThrowIfDisposed() {
            if (_disposed) throw new ObjectDisposedException(nameof(SensorSession));
        }
    }
}

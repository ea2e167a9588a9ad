/*
 * Builds one test setup and tears it down. FlashHandler and BaudrateHandler share its CanHandler
 * and ViewModel, the CAN adapter is switched to the requested kind, and one simulated MuxUnit is
 * made per address with its device ticked. Info lines from both handlers are collected under a
 * lock, because the jobs raise them from worker threads. A Stopped line releases WaitStopped.
 * Tests build the rig in a using block, so Dispose closes everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using priveRia.Communication;
using priveRia.Flash;
using priveRia.Model;
using priveRia.SetBaudrateOnDevice;
using priveRia.Stubs;

namespace priveRia.Tests
{
    /// <summary>
    /// The program's joins as MainWindow makes them (one ViewModel and CanHandler shared by the
    /// FlashHandler and BaudrateHandler, the adapter chosen as TryInitializeSelectedCanDevice
    /// does), with simulated units on the virtual bus, each ticked in ViewModel.MuxDevices.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        public readonly ViewModel ViewModel = new ViewModel();
        /// <summary>
        /// It is made as TALRETOR, and the constructor's Reinitialize call switches it to the
        /// device the test asks for.
        /// </summary>
        public readonly CanHandler CanHandler = new CanHandler(CanDevice.TALRETOR);
        public readonly FlashHandler FlashHandler;
        public readonly BaudrateHandler BaudrateHandler;
        /// <summary>
        /// Keyed by bus address, which starts at 1; MuxDevices is indexed by address minus 1, so
        /// address 1 is MuxDevices[0].
        /// </summary>
        public readonly Dictionary<int, MuxUnit> Units = new Dictionary<int, MuxUnit>();
        public readonly TalreTorConverter Converter;
        public FlashHandler.UploadFinishedArgs Finished;
        private readonly List<ProgrammingInfo> _lines = new List<ProgrammingInfo>();
        private readonly ManualResetEventSlim _stopped = new ManualResetEventSlim();

        public Rig(CanDevice device, params int[] addresses)
        {
            FlashHandler = new FlashHandler(CanHandler, ViewModel);
            BaudrateHandler = new BaudrateHandler(CanHandler, ViewModel);
            FlashHandler.OnProgrammingInfoUpdated += (sender, e) => Add(e.Info);
            FlashHandler.OnUploadFinished += (sender, e) => Finished = e;
            BaudrateHandler.OnBaudrateSwitchInfoUpdated += (sender, e) => Add(e.Info);

            // Only the two TalreTor kinds use a serial converter, and its port name must be set
            // before Reinitialize opens the adapter.
            if (device == CanDevice.TALRETOR || device == CanDevice.TALRETOR_STR)
            {
                Converter = new TalreTorConverter(device == CanDevice.TALRETOR_STR);
                CanHandler.ComportName = Converter.PortName;
            }
            CanHandler.PcanDeviceName = "51";
            CanHandler.Reinitialize(device);
            // Exactly one of the four selection flags ends up true, matching the chosen adapter.
            ViewModel.IsTalretorConverterV1Selected = device == CanDevice.TALRETOR;
            ViewModel.IsTalretorConverterV2Selected = device == CanDevice.TALRETOR_STR;
            ViewModel.IsPcanSelected = device == CanDevice.PCAN;
            ViewModel.IsVectorSelected = device == CanDevice.VECTOR;

            foreach (int address in addresses)
            {
                Units[address] = new MuxUnit(address);
                ViewModel.MuxDevices[address - 1].IsCheckedForFlash = true;
            }
        }

        public MuxDevice Device(int address)
        {
            return ViewModel.MuxDevices[address - 1];
        }

        public List<ProgrammingInfo> Lines
        {
            get
            {
                lock (_lines)
                {
                    // Returns a copy, so a test can enumerate it while a worker thread keeps
                    // adding lines.
                    return _lines.ToList();
                }
            }
        }

        public ProgrammingInfo Line(string text)
        {
            // Returns the first line containing the text, or null if there is none. An assert on a
            // missing line then fails with a null reference.
            return Lines.FirstOrDefault(line => line.Message.Contains(text));
        }

        /// <summary>
        /// Waits for the "Stopped" line that ends a flash or a baudrate switch, and for the worker
        /// to close the connection.
        /// </summary>
        public void WaitStopped()
        {
            // Waits up to 60 seconds; on timeout the exception lists every line so far. The event
            // is never reset, so a second wait on the same rig returns at once.
            if (!_stopped.Wait(60000))
                throw new TimeoutException("No Stopped line: " + string.Join(" | ", Lines.Select(line => line.Message)));
            // BaudrateHandler closes the connection just after its Stopped line, on its worker.
            var worker = typeof(BaudrateHandler).GetField("setBaudrateThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(BaudrateHandler) as Thread;
            worker?.Join();
        }

        private void Add(ProgrammingInfo info)
        {
            lock (_lines)
            {
                _lines.Add(info);
            }
            // Stopped is matched by exact equality here, unlike the Contains lookup in Line.
            if (info.Message == "Stopped")
                _stopped.Set();
        }

        public void Dispose()
        {
            // The CAN adapter is closed before the converter and the simulated units it talks to.
            CanHandler.Dispose();
            Converter?.Dispose();
            foreach (var unit in Units.Values)
                unit.Dispose();
        }
    }
}

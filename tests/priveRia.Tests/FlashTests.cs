/*
 * Flashes SREC images through FlashHandler into simulated units over several adapters. It checks
 * each unit's status colour, the failure or cancel report in rig.Finished and the memory each unit
 * ends up with. Most tests build an image with TestFiles, set _srecFilePath, call StartFlash and
 * wait for the run to stop. The parse test calls ParseFile directly instead.
 */
using System.IO;
using System.Linq;
using priveRia.Communication;
using priveRia.Flash;
using Xunit;

namespace priveRia.Tests
{
    /// <summary>
    /// Select an SREC file, then Flash: FlashHandler.StartFlash on the ticked units until the
    /// "Stopped" line, as btnFlash_Click starts it.
    /// </summary>
    public class FlashTests
    {
        private const uint AppAddress = 0x00440200;
        private const uint DriverAddress = 0x20000010;
        /// <summary>
        /// This is 128 characters of one repeated four-character group, passed to TestFiles.Srec by
        /// the tests that need a signed image.
        /// </summary>
        private static readonly string Signature = string.Concat(Enumerable.Repeat("5A17", 32));

        public FlashTests()
        {
            // xUnit builds a new instance for each test, so the driver hex file is written before
            // every test, including those that never flash.
            TestFiles.DriverHex();
        }

        [Fact]
        public void SelectedSrecIsReadIntoSegmentsWithSwappedCrc16()
        {
            // "1234" + "5" at 0x1000 and "678" + "9" after a gap: two segments, and the CRC-16/DNP
            // of "123456789" is 0xEA82, sent byte-swapped.
            string folder = TestFiles.Folder();
            string path = Path.Combine(folder, "two.srec");
            File.WriteAllLines(path, new[] { "S30900001000313233349B", "S3060000100435BF", "S30800002000363738F0", "S306000020033985" });
            using (var rig = new Rig(CanDevice.PCAN))
            {
                Assert.True(rig.FlashHandler.ParseFile(path));

                var segments = rig.FlashHandler.srecFile.Segments;
                // The first two records are contiguous, since 0x1000 plus 4 bytes reaches 0x1004.
                // The third record starts at 0x2000, so the data splits into two segments there.
                Assert.Equal(new[] { "00001000", "00002000" }, segments.Select(segment => segment.StartAddress));
                Assert.Equal(new[] { 5, 4 }, segments.Select(segment => segment.DataLength));
                Assert.Equal("82EA", rig.FlashHandler.srecFile.Checksum);
                Assert.Single(rig.FlashHandler.driverFile.Segments);
                Assert.Equal(32, rig.FlashHandler.driverFile.AllDataLength);
                Assert.NotNull(rig.Line("The .srec file was read."));

                // After the file is rewritten with a truncated second record, ParseFile must
                // return false and log a negative SREC FILE ERROR line.
                File.WriteAllLines(path, new[] { "S30900001000313233349B", "S" });
                Assert.False(rig.FlashHandler.ParseFile(path));
                Assert.Equal(DiagnosticMessageState.Negative, rig.Line("SREC FILE ERROR").MessageState);
            }
        }

        [Fact]
        public void BatchOfTwoUnitsIsFlashedWithDriverAndSignedApplication()
        {
            byte[] data = TestFiles.Data(300);
            using (var rig = new Rig(CanDevice.PCAN, 1, 2))
            {
                // The path is written straight into _srecFilePath before StartFlash, with no file
                // dialog involved.
                rig.FlashHandler._srecFilePath = TestFiles.Srec(data, AppAddress, Signature);
                rig.FlashHandler.StartFlash();
                rig.WaitStopped();

                Assert.False(rig.Finished.IsFailed);
                // The succeeded devices are compared in address order. Each unit must then hold
                // the application at AppAddress and the driver at DriverAddress.
                Assert.Equal(new[] { 1, 2 }, rig.Finished.SucceededDevices.Select(device => device.Address));
                foreach (int address in new[] { 1, 2 })
                {
                    Assert.Equal("Green", rig.Device(address).FlashingStatus);
                    Assert.Equal(data, rig.Units[address].Memory[AppAddress]);
                    Assert.Equal(TestFiles.DriverData, rig.Units[address].Memory[DriverAddress]);
                }
                Assert.NotNull(rig.Line("Address 1: OEM security profile"));
                Assert.Equal(DiagnosticMessageState.Positive, rig.Line("ECU Flashed Successfully").MessageState);
            }
        }

        [Fact]
        public void UnitNeedingSignatureFailsOnUnsignedSrec()
        {
            using (var rig = new Rig(CanDevice.VECTOR, 4))
            {
                rig.FlashHandler._srecFilePath = TestFiles.Srec(TestFiles.Data(40), AppAddress);
                rig.FlashHandler.StartFlash();
                rig.WaitStopped();

                Assert.True(rig.Finished.IsFailed);
                Assert.Equal("Red", rig.Device(4).FlashingStatus);
                // An unsigned image sent to a unit that requires a signature fails before anything
                // is written at AppAddress.
                Assert.Equal("Selected SREC does not contain a software signature required by this BL version.", rig.Finished.FailureMessages[4]);
                Assert.False(rig.Units[4].Memory.ContainsKey(AppAddress));
            }
        }

        [Fact]
        public void BlockRefusedByUnitFailsItWithoutTransferExit()
        {
            using (var rig = new Rig(CanDevice.PCAN, 1))
            {
                // The unit rejects its second TransferData block. In UDS, 0x36 is TransferData and
                // 0x72 is a general programming failure, and the image is never stored.
                rig.Units[1].FailedBlock = 2;
                rig.FlashHandler._srecFilePath = TestFiles.Srec(TestFiles.Data(300), AppAddress, Signature);
                rig.FlashHandler.StartFlash();
                rig.WaitStopped();

                Assert.Equal("Red", rig.Device(1).FlashingStatus);
                Assert.Equal("Negative response: service=0x36, NRC=0x72", rig.Finished.FailureMessages[1]);
                Assert.False(rig.Units[1].Memory.ContainsKey(AppAddress));
            }
        }

        [Fact]
        public void OlderBootloaderGetsDefaultProfileAndUnsignedUpload()
        {
            byte[] data = TestFiles.Data(125);
            using (var rig = new Rig(CanDevice.TALRETOR, 5))
            {
                rig.Units[5].OlderBootloader = true;
                // With the older-bootloader flag set, the unit is expected to get the default
                // security profile and the unsigned upload. This version value must be printed as
                // 2.0.0.
                rig.Units[5].BootloaderVersion = 0x0F020000;
                rig.FlashHandler._srecFilePath = TestFiles.Srec(data, AppAddress, Signature);
                rig.FlashHandler.StartFlash();
                rig.WaitStopped();

                Assert.Equal("Green", rig.Device(5).FlashingStatus);
                Assert.NotNull(rig.Line("Address 5: Default security profile"));
                Assert.NotNull(rig.Line("BL version : 2.0.0"));
                Assert.Equal(data, rig.Units[5].Memory[AppAddress]);
                // The upload must leave no temporary.srec in the output folder after the run.
                Assert.False(File.Exists(Path.Combine(System.AppContext.BaseDirectory, "temporary.srec")));
            }
        }

        [Fact]
        public void StopDuringFlashReportsCancelled()
        {
            using (var rig = new Rig(CanDevice.PCAN, 1))
            {
                rig.FlashHandler.OnProgrammingInfoUpdated += (sender, e) =>
                {
                    // Calling StopFlash from the progress event at the Request Download step stops
                    // the run partway through. The run must then end cancelled, with no failed
                    // devices but the unit still shown Red.
                    if (e.Info.Message == "Request Download")
                        rig.FlashHandler.StopFlash();
                };
                rig.FlashHandler._srecFilePath = TestFiles.Srec(TestFiles.Data(40), AppAddress, Signature);
                rig.FlashHandler.StartFlash();
                rig.WaitStopped();

                Assert.True(rig.Finished.IsCancelled);
                Assert.Empty(rig.Finished.FailedDevices);
                Assert.Equal("Red", rig.Device(1).FlashingStatus);
            }
        }
    }
}

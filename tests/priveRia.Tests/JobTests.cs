/*
 * Runs the window's jobs on a Rig of simulated units and checks what each one leaves behind: the
 * unit's reset count, session and config byte, the device's status colour, and the log lines with
 * their message states. Jump To APP and the session switch are FlashHandler calls that return a
 * success flag. Set Baudrate runs on a worker thread, so those tests wait for its Stopped line
 * before they assert.
 */
using System.IO;
using System.Linq;
using priveRia.Communication;
using priveRia.File_Operation;
using priveRia.Flash;
using Xunit;

namespace priveRia.Tests
{
    /// <summary>
    /// Jump To BL and APP, Set Baudrate, and the file-selection log, as the window's buttons run
    /// them.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void JumpToAppUnlocksAndResetsPresentUnitWhileAbsentOneFailsAlone()
        {
            using (var rig = new Rig(CanDevice.PCAN, 1, 2))
            {
                // Disposing unit 2 takes it off the bus while its device stays ticked, so the job
                // still addresses it and only that address fails.
                rig.Units[2].Dispose();

                // The call returns false because one of the two units failed, yet the present unit
                // is still unlocked and reset.
                Assert.False(rig.FlashHandler.SendEcuResetToSelectedDevices());

                Assert.Equal(1, rig.Units[1].ResetCount);
                Assert.Equal(DiagnosticMessageState.Positive, rig.Line("Jump To APP - Address 1 - ECU Unlocked").MessageState);
                Assert.Equal(DiagnosticMessageState.Positive, rig.Line("Jump To APP - Address 1 - Response received").MessageState);
                Assert.Equal(DiagnosticMessageState.Negative, rig.Line("Jump To APP - Address 2 - Failed").MessageState);
                // The summary line is Neutral even with a failure; only the per-address lines are
                // Positive or Negative.
                Assert.Equal(DiagnosticMessageState.Neutral, rig.Line("Jump To APP completed. Success: 1, Failed: 1").MessageState);
            }
        }

        [Fact]
        public void CheckOnlineStatusConnectionDoesNotBlockTheNextJob()
        {
            using (var rig = new Rig(CanDevice.PCAN, 7))
            {
                // Check Online Status opens the connection and leaves it open.
                rig.CanHandler.StartConnection();

                // The connection left open above must not stop this job; afterwards the unit must
                // be in session 0x02, the UDS programming session.
                Assert.True(rig.FlashHandler.SendProgSessionToSelectedDevices());
                Assert.Equal(0x02, rig.Units[7].Session);
            }
        }

        [Fact]
        public void SetBaudrateWritesTerminationAndBaudrateByte()
        {
            using (var rig = new Rig(CanDevice.VECTOR, 2))
            {
                rig.ViewModel.BaudrateIndex = "3";
                rig.ViewModel.CanTerminationStatusIndex = "1";
                rig.BaudrateHandler.StartSwitchBaudrate();
                rig.WaitStopped();

                // For baudrate index 3 with termination index 1, the test expects the byte 0x13.
                Assert.Equal((byte)0x13, rig.Units[2].ConfigByte);
                Assert.Equal("Green", rig.Device(2).FlashingStatus);
                Assert.Equal(DiagnosticMessageState.Positive, rig.Line("Baudrate configuration completed. Success: 1, Failed: 0").MessageState);
            }
        }

        [Fact]
        public void SetBaudrateRefusesBootloaderBelow0F020000AndResetsUnit()
        {
            using (var rig = new Rig(CanDevice.TALRETOR_STR, 3))
            {
                // This is one below 0x0F020000. In decimal, 0x0F01FFFF is 251789311, the number
                // the refusal line prints.
                rig.Units[3].BootloaderVersion = 0x0F01FFFF;
                rig.ViewModel.BaudrateIndex = "4";
                rig.ViewModel.CanTerminationStatusIndex = "2";
                rig.BaudrateHandler.StartSwitchBaudrate();
                rig.WaitStopped();

                // The refusal writes no config byte, but the unit is still reset once and marked
                // Red.
                Assert.Null(rig.Units[3].ConfigByte);
                Assert.Equal(1, rig.Units[3].ResetCount);
                Assert.Equal("Red", rig.Device(3).FlashingStatus);
                Assert.Equal(DiagnosticMessageState.Negative, rig.Line("Bootloader version is not compatible for CAN Baudrate Change: 251789311").MessageState);
            }
        }

        [Fact]
        public void FileSelectionLogKeepsNewestHundredLines()
        {
            // Folder makes a new temp folder but not the logs subfolder, so the logger has to
            // create it.
            string log = Path.Combine(TestFiles.Folder(), "logs", "srec_logs.log");
            for (int i = 1; i <= 101; i++)
                FileSelectionLogger.LogSelectedFile(log, $"/data/app{i}.srec");

            string[] lines = File.ReadAllLines(log);
            // Writing 101 entries against a cap of 100 drops the oldest one, app1. That leaves
            // app2 first and app101 last, and each line ends with the file name and the full path.
            Assert.Equal(100, lines.Length);
            Assert.EndsWith("| app2.srec | /data/app2.srec", lines.First());
            Assert.EndsWith("| app101.srec | /data/app101.srec", lines.Last());
        }
    }
}

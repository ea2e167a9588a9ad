/*
 * Checks the production-config path. ProductionConfigParser loads an XML file from disk into a
 * ProductionConfig, or it throws ProductionConfigException with a reason.
 * ProductionConfigDownloadService writes the loaded config to the Rig's ready devices and raises a
 * progress message for each address, then returns success and failure counts. UdsResponseMatcher
 * sorts one received frame against the expected frame into a status and an optional negative
 * response code.
 */
using System.Collections.Generic;
using System.IO;
using priveRia.Communication;
using priveRia.Flash;
using priveRia.Production;
using priveRia.Utils;
using Xunit;

namespace priveRia.Tests
{
    /// <summary>
    /// The production config: a made XML read by ProductionConfigParser, then written to the ticked
    /// units by ProductionConfigDownloadService.
    /// </summary>
    public class ProductionConfigTests
    {
        /// <summary>
        /// This is the valid config the download test starts from. Can3_Baudrate 2 with Can3_120R 1
        /// is what unit 1 must end up holding as 0x12.
        /// </summary>
        private const string GoodConfig = "<ProductionConfig><CfgVersion>1.0</CfgVersion><CustomerName>ACME</CustomerName>" +
            "<Can3_Baudrate>2</Can3_Baudrate><Can3_120R>1</Can3_120R><BootVersion>3.0.0</BootVersion></ProductionConfig>";

        /// <summary>
        /// Each call gets a new temp folder from TestFiles.Folder, so test cases never see each
        /// other's files; the method returns the full path.
        /// </summary>
        private static string Write(string name, string text)
        {
            string path = Path.Combine(TestFiles.Folder(), name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ConfigIsWrittenToMatchingUnitOnly()
        {
            ProductionConfig config = ProductionConfigParser.Load(Write("config.xml", GoodConfig));
            using (var rig = new Rig(CanDevice.PCAN, 1, 2, 3))
            {
                // Unit 2 leaves the bus, and unit 3 reports a bootloader version that the service
                // rejects for this config, so only unit 1 can succeed.
                rig.Units[2].Dispose();
                rig.Units[3].BootloaderVersion = 0x0F020100;
                var messages = new Dictionary<int, string>();
                var service = new ProductionConfigDownloadService(rig.CanHandler);
                // A later message for an address overwrites the earlier one, so the asserts check
                // the last message each unit produced.
                service.ProgressUpdated += (sender, e) => messages[e.Address] = e.Message;

                // GetReadyDevices is given all three ticked units, so the counts must add up to
                // three: one success and two failures.
                ProductionConfigBatchResult result = service.Execute(config, rig.ViewModel.GetReadyDevices());

                Assert.Equal(1, result.SuccessCount);
                Assert.Equal(2, result.FailedCount);
                Assert.Equal((byte)0x12, rig.Units[1].ConfigByte);
                Assert.Equal("Green", rig.Device(1).FlashingStatus);
                Assert.Equal("ADRES 2: CAN HATTINDA BULUNMAMAKTADIR", messages[2]);
                Assert.Equal("ADRES 3: BOOT VERSIYONU HATALIDIR TEKRAR YUKLEME YAPIN", messages[3]);
                Assert.Null(rig.Units[3].ConfigByte);
            }
        }

        /// <summary>
        /// The cases follow the order of the checks. The id is compared first, so 0x0CFFFCE2 fails
        /// even with equal data. Next, a 0x7F negative reply gives its code, such as 0x35 from
        /// 037F2735. A 0x7F reply carrying 0x78 is expected as unexpected, with no code. Only after
        /// that are the data bytes compared.
        /// </summary>
        [Theory]
        [InlineData(0x0CFFFCE1u, "036EF1A0", UdsStepStatus.Success, null)]
        [InlineData(0x0CFFFCE1u, "037F2735", UdsStepStatus.NegativeResponse, (byte)0x35)]
        [InlineData(0x0CFFFCE1u, "037F2E78", UdsStepStatus.UnexpectedResponse, null)]
        [InlineData(0x0CFFFCE2u, "036EF1A0", UdsStepStatus.UnexpectedResponse, null)]
        public void SingleFrameReplyIsMatchedByIdThenNegativeCodeThenData(uint id, string data, UdsStepStatus status, byte? code)
        {
            var expected = CanUtils.CreateTalreTorMessage(0x0CFFFCE1, "036EF1A0");

            UdsStepResult result = UdsResponseMatcher.MatchSingleFrame(CanUtils.CreateTalreTorMessage(id, data), expected);

            Assert.Equal(status, result.Status);
            Assert.Equal(code, result.NegativeResponseCode);
        }

        [Fact]
        public void FrameEqualToAnExpectedFlowControlIsMatchedWithinItsEightBytes()
        {
            // 300001 is an ISO-TP flow control frame: 0x30 means continue to send, with block size
            // 0 and separation time 1. A received frame equal to it counts as a success.
            var flowControl = CanUtils.CreateTalreTorMessage(0x0CFFFCE1, "300001");

            UdsStepResult result = UdsResponseMatcher.MatchSingleFrame(CanUtils.CreateTalreTorMessage(0x0CFFFCE1, "300001"), flowControl);

            Assert.Equal(UdsStepStatus.Success, result.Status);
        }

        /// <summary>
        /// Each reason belongs to the first check the file fails. The checks run in this order:
        /// extension, XML parse, root name, CfgVersion 1.0, Can3_Baudrate in the range 0 to 4, then
        /// BootVersion with three dotted parts, so 3.0 fails. The 2.0 case has no CustomerName, yet
        /// it gets the version reason.
        /// </summary>
        [Theory]
        [InlineData("config.txt", GoodConfig, "Config file extension must be .xml.")]
        [InlineData("config.xml", "<ProductionConfig>", "Config file is not a valid XML document.")]
        [InlineData("config.xml", "<Config/>", "Root element must be ProductionConfig.")]
        [InlineData("config.xml", "<ProductionConfig><CfgVersion>2.0</CfgVersion></ProductionConfig>", "Config version is not supported. Expected 1.0, found 2.0.")]
        [InlineData("config.xml", "<ProductionConfig><CfgVersion>1.0</CfgVersion><CustomerName>A</CustomerName><Can3_Baudrate>5</Can3_Baudrate></ProductionConfig>", "Can3_Baudrate must be between 0 and 4.")]
        [InlineData("config.xml", "<ProductionConfig><CfgVersion>1.0</CfgVersion><CustomerName>A</CustomerName><Can3_Baudrate>1</Can3_Baudrate><Can3_120R>0</Can3_120R><BootVersion>3.0</BootVersion></ProductionConfig>", "BootVersion must use X.Y.Z format.")]
        public void BrokenConfigIsRefusedWithItsReason(string name, string text, string reason)
        {
            var error = Assert.Throws<ProductionConfigException>(() => ProductionConfigParser.Load(Write(name, text)));
            Assert.Equal(reason, error.Message);
        }
    }
}

/*
 * Unit tests of core SDK helpers that start no process: localized enum display strings, meter key
 * formatting, decoding of a 22-byte BLE advertisement, and the JSON sanitizing steps RawResponse
 * applies to meter replies before parsing.
 */
using System.Text;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.Tests
{
    public class CoreTests
    {
        [Fact]
        public void DisplayStringsAreLocalizedOrFallBackToTheName()
        {
            // Values with localized text return it; OBA and None fall back to their enum names.
            Assert.Equal("Device Info", ParseError.DeviceInfo.GetLocalizedDisplayString());
            Assert.Equal("Enabled", PropOnOff_t.PROP_ON.GetLocalizedDisplayString());
            Assert.Equal("OBA", ParseError.OBA.GetLocalizedDisplayString());
            Assert.Equal("None", ParseError.None.GetLocalizedDisplayString());
        }

        [Fact]
        public void MeterKeysJoinModelSerialAndConnection()
        {
            // The enum and the string "M831C" give the same key. An empty serial becomes "0", and
            // a Ble connection key uses the number of ConnectionType.Bluetooth.
            Assert.Equal("831C 1234", MeterKeyProvider.GetMeterKey(MeterType.M831C, "1234"));
            Assert.Equal("831C 1234", MeterKeyProvider.GetMeterKey("M831C", "1234"));
            Assert.Equal("LxT 0", MeterKeyProvider.GetMeterKey(MeterType.MeterLxT, ""));
            Assert.Equal($"730 77 {(int)ConnectionType.Bluetooth}", MeterKeyProvider.GetConnectionKey(MeterType.M730, "77", ConnectionType.Ble));
        }

        [Fact]
        public void BleAdvertisementIsParsed()
        {
            // Fills the layout by hand. The company id sits little-endian in bytes 0–1, so 0x34,
            // 0x12 reads as 0x1234. The serial is NUL-padded from byte 2, the run time int starts
            // at byte 10, and two ushorts sit at 14 and 16. Battery is byte 18, bytes 19–20 are
            // decoded into the state fields asserted below, and byte 21 is the meter type.
            var data = new byte[22];
            data[0] = 0x34; data[1] = 0x12;
            Encoding.ASCII.GetBytes("A1234\0\0").CopyTo(data, 2);
            System.BitConverter.GetBytes(3600).CopyTo(data, 10);
            System.BitConverter.GetBytes((ushort)123).CopyTo(data, 14);
            System.BitConverter.GetBytes((ushort)456).CopyTo(data, 16);
            data[18] = 87;
            data[19] = 0xE3;
            data[20] = 0xA6;
            data[21] = (byte)SpartanMeterType.M821;

            var adv = new LDBleAdvData("aa:bb");
            Assert.True(adv.Update(data));
            Assert.Equal(0x1234, adv.CompanyId);
            Assert.Equal("A1234", adv.SerialNumber);
            Assert.Equal(3600, adv.RunTime);
            Assert.Equal(12.3, adv.Dose, 3);
            Assert.Equal(87, adv.BatteryPercent);
            Assert.Equal(3, adv.RunState);
            Assert.Equal(3, adv.FileCountInd);
            Assert.True(adv.AuthNeeded);
            Assert.Equal(5, adv.Dose1Config);
            Assert.Equal(MeterType.M821, adv.GetMeterType());

            var shortAdv = new LDBleAdvData("cc");
            // Twenty bytes is shorter than the 22 this layout fills: Update returns false and
            // SerialNumber stays null.
            Assert.False(shortAdv.Update(new byte[20]));
            Assert.Null(shortAdv.SerialNumber);
        }

        /// <summary>
        /// Each case needs exactly one step: padding and a plus sign, leading zeros, nan read as
        /// -99.9, and text after the closing brace. When the named step is enough, Success stays
        /// true and ErrorMsg stays empty.
        /// </summary>
        [Theory]
        [InlineData("{\"a\" :  +5}", JsonSanitization.WhitespacePadding, 5)]
        [InlineData("{\"a\":007}", JsonSanitization.DeletableTokens, 7)]
        [InlineData("{\"a\":nan}", JsonSanitization.InvalidTokens, -99.9)]
        [InlineData("{\"a\":1}*A1B", JsonSanitization.CheckChar, 1)]
        public void MeterRepliesAreCleanedBeforeParsing(string reply, JsonSanitization step, double expected)
        {
            var raw = new RawResponse(Encoding.UTF8.GetBytes(reply)) { Success = true };
            var json = raw.ConvertRawDataToJson(step);
            Assert.Equal(expected, (double)json["a"], 3);
            Assert.True(raw.Success);
            Assert.Empty(raw.ErrorMsg);
        }

        [Fact]
        public void ReplyNeedingMoreCleaningIsRetriedAndNonJsonFails()
        {
            // Asked for no cleaning, the parse still yields -99.9, while ErrorMsg records the
            // first "Invalid json" failure that led to more cleaning.
            var raw = new RawResponse(Encoding.UTF8.GetBytes("{\"a\":nan}")) { Success = true };
            Assert.Equal(-99.9, (double)raw.ConvertRawDataToJson(JsonSanitization.None)["a"], 3);
            Assert.Contains("Invalid json", raw.ErrorMsg);

            // HTML cannot be parsed even with every step applied. The result is an empty object,
            // Success is false, and the reader exception is named in ErrorMsg.
            var html = new RawResponse(Encoding.UTF8.GetBytes("<html>busy</html>")) { Success = true };
            var json = html.ConvertRawDataToJson(JsonSanitization.All);
            Assert.Empty((JObject)json);
            Assert.False(html.Success);
            Assert.Contains("JsonReaderException", html.ErrorMsg);
        }
    }
}

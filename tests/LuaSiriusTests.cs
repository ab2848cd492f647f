using System;
using System.IO;
using System.Linq;
using System.Threading;
using SiriusComm;
using Xunit;

namespace Tests
{
    // Each test gives the stand-in radio (stubs/Sirius) its own radio file through SIRIUS_RADIO.
    public class LuaSiriusTests : IDisposable
    {
        private readonly string radio = Path.GetTempFileName();
        private readonly IluaSirius sirius = new luaSirius();

        public LuaSiriusTests()
        {
            File.WriteAllLines(radio, new[] { "7|SID42|80|60|90", "1|ONE|Channel One|Pop|Artist 1|Title 1", "2|TWO||Rock|Artist 2|Title 2", "9|NINE|Channel Nine|Pop|Artist 9|Title 9" });
            Environment.SetEnvironmentVariable("SIRIUS_RADIO", radio);
        }

        public void Dispose()
        {
            File.Delete(radio);
        }

        private static string Settle(IluaSirius radio)
        {
            string[] passing = { "Busy", "ChannelFetching", "Tuning" };
            // Polls up to 100 times, 50 ms apart (about 5 s), then returns whatever the status is,
            // so the caller's assert sees the final state.
            for (int i = 0; i < 100 && Array.IndexOf(passing, radio.GetStatus()) >= 0; i++) Thread.Sleep(50);
            return radio.GetStatus();
        }

        private string PowerOn()
        {
            // Port 0 still finds the radio, although the file names port 7, and channel 0 ends in
            // "PoweredOn" rather than "Tuned".
            sirius.PowerOn(0, 0);
            return Settle(sirius);
        }

        [Fact]
        public void PowerOnFindsTheRadioBySearchOrPortAndSettles()
        {
            Assert.Equal("PoweredOn", PowerOn());
            IluaSirius onPort = new luaSirius();
            onPort.PowerOn(7, 9);
            Assert.Equal("Tuned", Settle(onPort));
            Assert.StartsWith("009|", onPort.GetChannelInfo(0));
            IluaSirius wrongPort = new luaSirius();
            wrongPort.PowerOn(4, 0);
            // Port 4 does not match the file's 7, so the radio is not found.
            Assert.Equal("RadioNotFound", Settle(wrongPort));
        }

        [Fact]
        public void PowerOffLeavesTheGettersEmpty()
        {
            PowerOn();
            sirius.PowerOff();
            Assert.Equal("PoweredOff", Settle(sirius));
            // Every getter is concatenated into one assert, so all of them must return an empty
            // string after power off.
            Assert.Equal("", sirius.GetSID() + sirius.GetSignal() + sirius.GetChannelList() + sirius.GetChannelInfo(1) + sirius.GetUpdateList() + sirius.GetGenres() + sirius.GetGenreList("Pop"));
        }

        [Fact]
        public void TuningMovesThroughTheLineupAndWraps()
        {
            PowerOn();
            sirius.TuneUp();
            Assert.Equal("Tuned", Settle(sirius));
            // The lineup is 1, 2, 9, so TuneUp from the first entry reaches channel 2.
            Assert.StartsWith("002|", sirius.GetChannelInfo(0));
            sirius.TuneToChannel(1);
            Settle(sirius);
            // After TuneToChannel(1) sits on the first entry, TuneDown wraps to (0 + 3 − 1) % 3 =
            // 2, which is channel 9.
            sirius.TuneDown();
            Assert.Equal("Tuned", Settle(sirius));
            Assert.StartsWith("009|", sirius.GetChannelInfo(0));
        }

        [Fact]
        public void GetSIDAndGetSignalReportTheRadio()
        {
            PowerOn();
            Assert.Equal("SID42", sirius.GetSID());
            // Overall, satellite and terrestrial levels come first, followed by the antenna and
            // signal text.
            Assert.Equal("80|60|90|Antenna Connected, Signal Acquired", sirius.GetSignal());
        }

        [Fact]
        public void GetChannelListAndGetChannelInfoCoverTheLineup()
        {
            PowerOn();
            // The channel list ends with a trailing pipe; the update list below does not.
            Assert.Equal("001|002|009|", sirius.GetChannelList());
            Assert.Equal("001|Channel One|Artist 1|Title 1|Pop", sirius.GetChannelInfo(1));
            // Channel 2's long name is empty, so the short name "TWO" is shown; the field order is
            // number|name|artist|title|genre.
            Assert.Equal("002|TWO|Artist 2|Title 2|Rock", sirius.GetChannelInfo(2));
            Assert.Equal("", sirius.GetChannelInfo(5));
            // A 250-channel file is written, and a new instance reads it at power on; 250 still
            // fits the stub's byte channel number.
            File.WriteAllLines(radio, new[] { "7|SID42|80|60|90" }.Concat(Enumerable.Range(1, 250).Select(n => n + "|C" + n + "||Pop|A|T")));
            IluaSirius fetching = new luaSirius();
            fetching.PowerOn(0, 0);
            while (fetching.GetStatus() == "Busy" || fetching.GetStatus() == "ChannelFetching") fetching.GetChannelInfo(250);
            Assert.Equal("250|C250|A|T|Pop", fetching.GetChannelInfo(250));
        }

        [Fact]
        public void GetUpdateListEmptiesOnceRead()
        {
            PowerOn();
            Assert.Equal("001|002|009", sirius.GetUpdateList());
            // The update list is emptied by the first read.
            Assert.Equal("", sirius.GetUpdateList());
        }

        [Fact]
        public void GetGenresAndGetGenreListGroupTheChannels()
        {
            PowerOn();
            Assert.Equal("Pop|Rock", sirius.GetGenres());
            // Genre matching ignores case, and each genre is listed once.
            Assert.Equal("001|009", sirius.GetGenreList("pOP"));
        }
    }
}

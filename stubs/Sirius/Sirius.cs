// Stand-in for the Sirius satellite radio tuner and its driver (the tuner on a COM port), which these machines lack.
// Written from luaSirius's calls alone: the radio is read at Open from the text file named by SIRIUS_RADIO,
// first line "port|SID|overall|satellite|terrestrial", then one channel a line "number|short|long|genre|artist|title".
// Like the driver's serial receive thread, one background thread raises every event, in order, after the call that asked for it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace SiriusComm
{
    public class Sirius
    {
        public delegate void Sirius_OnEvent(EventConstants EventID, string message, ref SiriusTunerDataStructure TunerData, ref SiriusChannelDataStructure ChannelData);
        public delegate void NoParamsEvent();

        public event Sirius_OnEvent RaiseSiriusEvent;
        public event NoParamsEvent SiriusRadioPoweredOff;

        public enum EventConstants
        {
            SIRIUS_EVENT_ERROR_RADIO_NOT_FOUND,
            SIRIUS_EVENT_COMM_ERROR,
            SIRIUS_EVENT_PORT_OPEN,
            SIRIUS_EVENT_RADIO_NOT_ACTIVATED,
            SIRIUS_EVENT_READY,
            SIRIUS_EVENT_CHANNEL_ACTIVE,
            SIRIUS_EVENT_CHANNEL_CHANGED,
            SIRIUS_EVENT_CHANNEL_INFO,
            SIRIUS_EVENT_SONG_INFO,
            SIRIUS_EVENT_SID,
            SIRIUS_EVENT_DATE_TIME,
            SIRIUS_EVENT_SIG,
            SIRIUS_EVENT_ANTENNA_INFO
        }

        [Flags]
        public enum MessageFlags : byte
        {
            SONG_INFO = 1,
            CHANNEL_INFO = 2,
            CHANNEL_INFO_LONG = 4
        }

        public enum TimeZones
        {
            Eastern
        }

        public struct SiriusTunerDataStructure
        {
            public string SID;
            public DateTime SiriusDateTime;
            public byte OverAllSignal;
            public byte SatelliteSignal;
            public byte TerrestrialSignal;
            public bool AntennaConnected;
            public bool AcquiringSignal;
            public bool AcquiredSignal;
            public byte LastChannel;
        }

        public struct SiriusChannelDataStructure
        {
            public byte ChannelNumber;
            public string ShortChannelName;
            public string LongChannelName;
            public string ShortGenreName;
            public string Artist;
            public string Title;
        }

        public Sirius()
        {
            Thread receiver = new Thread(() => { foreach (Action raise in events.GetConsumingEnumerable()) raise(); });
            receiver.IsBackground = true;
            receiver.Start();
        }

        #region properties

        public int ComPort { get; set; }
        public bool AutoSearch { get; set; }
        public bool IsOpen { get; private set; }
        public bool IsPowered { get; private set; }
        public int GetCurrentTunedChannel { get { return lineup[tuned].ChannelNumber; } }

        #endregion

        #region methods

        public void Open()
        {
            string file = Environment.GetEnvironmentVariable("SIRIUS_RADIO");
            string[] lines = file != null && File.Exists(file) ? File.ReadAllLines(file) : null;
            string[] radio = lines != null ? lines[0].Split('|') : null;
            if (radio == null || (!AutoSearch && ComPort != Convert.ToInt32(radio[0])))
            {
                Raise(EventConstants.SIRIUS_EVENT_ERROR_RADIO_NOT_FOUND, "Radio not found");
                return;
            }
            tuner.SID = radio[1];
            tuner.OverAllSignal = Convert.ToByte(radio[2]);
            tuner.SatelliteSignal = Convert.ToByte(radio[3]);
            tuner.TerrestrialSignal = Convert.ToByte(radio[4]);
            lineup = lines.Skip(1).Where(line => line.Trim().Length > 0).Select(line => line.Split('|'))
                .Select(c => new SiriusChannelDataStructure { ChannelNumber = Convert.ToByte(c[0]), ShortChannelName = c[1], LongChannelName = c[2], ShortGenreName = c[3], Artist = c[4], Title = c[5] })
                .OrderBy(c => c.ChannelNumber).ToList();
            tuner.LastChannel = lineup[lineup.Count - 1].ChannelNumber;
            IsOpen = true;
            Raise(EventConstants.SIRIUS_EVENT_PORT_OPEN, "Port open");
        }

        public void Close()
        {
            IsOpen = false;
        }

        public void PowerOn()
        {
            IsPowered = true;
            tuned = 0;
            tuner.AntennaConnected = true;
            tuner.AcquiringSignal = false;
            tuner.AcquiredSignal = true;
            Raise(EventConstants.SIRIUS_EVENT_ANTENNA_INFO, "Antenna connected, signal acquired");
            Raise(EventConstants.SIRIUS_EVENT_READY, "Ready");
        }

        public void PowerOff()
        {
            IsPowered = false;
            events.Add(() => { if (SiriusRadioPoweredOff != null) SiriusRadioPoweredOff(); });
        }

        public void TuneUp()
        {
            Tune((tuned + 1) % lineup.Count);
        }

        public void TuneDown()
        {
            Tune((tuned + lineup.Count - 1) % lineup.Count);
        }

        public void TuneToChannel(int channel)
        {
            int index = lineup.FindIndex(c => c.ChannelNumber == channel);
            if (index >= 0)
                Tune(index);
        }

        public void SetAutoMessages(byte flags)
        {
            autoMessages = (MessageFlags)flags;
        }

        public void SetTimeZone(TimeZones zone, bool daylightSaving)
        {
            timeZone = zone;
            this.daylightSaving = daylightSaving;
        }

        public void GetSID()
        {
            Raise(EventConstants.SIRIUS_EVENT_SID, "SID");
        }

        public void GetSignalStrength()
        {
            Raise(EventConstants.SIRIUS_EVENT_SIG, "Signal strength");
        }

        public void GetChannelInfo(int channel, int offset = 0) // the lineup channel offset places after channel
        {
            int index = lineup.FindIndex(c => c.ChannelNumber == channel);
            if (index >= 0 && index + offset < lineup.Count)
                Raise(EventConstants.SIRIUS_EVENT_CHANNEL_INFO, "Channel info", lineup[index + offset]);
        }

        private void Tune(int index)
        {
            tuned = index;
            Raise(EventConstants.SIRIUS_EVENT_CHANNEL_CHANGED, "Channel changed", lineup[index]);
            Raise(EventConstants.SIRIUS_EVENT_CHANNEL_ACTIVE, "Channel active", lineup[index]);
        }

        private void Raise(EventConstants id, string message, SiriusChannelDataStructure channel = default(SiriusChannelDataStructure))
        {
            events.Add(() => { if (RaiseSiriusEvent != null) RaiseSiriusEvent(id, message, ref tuner, ref channel); });
        }

        #endregion

        #region Fields
        private readonly BlockingCollection<Action> events = new BlockingCollection<Action>();
        private SiriusTunerDataStructure tuner;
        private List<SiriusChannelDataStructure> lineup;
        private int tuned;
        private MessageFlags autoMessages;
        private TimeZones timeZone;
        private bool daylightSaving;
        #endregion
    }
}

/*
 * Wraps a Sirius radio object behind a string-based interface and keeps a table of channels, with
 * their names, artists, titles and genres, filled in from the radio's events. PowerOn opens the
 * port. The resulting events power the radio, then walk the channel list one CHANNEL_INFO event at
 * a time until the tuner's last channel is reached. Later song and channel events refresh the
 * table and queue the changed channel numbers for GetUpdateList. Callers poll GetStatus and the
 * Get methods, which return pipe-separated strings, or an empty string while the radio is not
 * powered.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Data;

namespace SiriusComm
{
    /// <summary>
    /// State names returned by GetStatus through ToString, so callers compare against these exact
    /// identifiers.
    /// </summary>
    public enum siriusStatus
    {
        NotReady,
        Busy,
        RadioNotFound,
        CommError,
        NotActivated,
        PoweredOff,
        PoweredOn,
        Tuning,
        Tuned,
        ChannelFetching
    }

    /// <summary>
    /// Public surface used by callers; every query returns a string, with pipe-separated fields
    /// where more than one value is returned.
    /// </summary>
    public interface IluaSirius
    {
        void PowerOn(int port, int channel);
        void PowerOff();
        string GetStatus();
        void TuneUp();
        void TuneDown();
        void TuneToChannel(int channel);
        string GetSID();
        string GetChannelList();
        string GetChannelInfo(int channel);
        string GetSignal();
        string GetUpdateList();
        string GetGenres();
        string GetGenreList(string type);
    }

    public class luaSirius : IluaSirius
    {
        private Sirius sirius = null;
        /// <summary>
        /// True while the channel table is being filled after READY; while it is set,
        /// CHANNEL_ACTIVE does not switch the status to Tuned.
        /// </summary>
        private bool fetchChannelInfo = false;
        /// <summary>
        /// Set when the antenna starts acquiring signal in the middle of a fetch, so the fetch
        /// request is reissued once the signal is acquired.
        /// </summary>
        private bool resumeFetch = false;
        /// <summary>
        /// Becomes true only when the fetch reaches the tuner's last channel; GetGenres and
        /// GetGenreList return nothing until then.
        /// </summary>
        private bool channelFetchDone = false;
        private int currentChannel = 0;
        /// <summary>
        /// Cache of SID, date/time and signal values copied from the tuner data passed with events,
        /// read later by GetSID and GetSignal.
        /// </summary>
        private Sirius.SiriusTunerDataStructure STD;
        /// <summary>
        /// Channel to tune once the radio reports READY, set by PowerOn; zero or less means no
        /// tuning, and the fetch then ends in PoweredOn instead of Tuned.
        /// </summary>
        private int MY_DEFAULT_CHANNEL = 0;
        /// <summary>
        /// Shows "0" until the first antenna event replaces it with a readable description.
        /// </summary>
        private string AntennaStatus = "0";
        private siriusStatus status;

        /// <summary>
        /// Rows are read by column position: 0 is the three-digit channel string, 1 the name, 2 the
        /// artist, 3 the title and 4 the genre.
        /// </summary>
        private DataTable dtChannels = new DataTable("Channels");
        private DataColumn column1 = new DataColumn("Ch. #");
        private DataColumn column2 = new DataColumn("Ch. Name");
        private DataColumn column3 = new DataColumn("Artist");
        private DataColumn column4 = new DataColumn("Title");
        private DataColumn column5 = new DataColumn("Genre");

        /// <summary>
        /// Pipe-terminated list of every channel added, in the order its CHANNEL_INFO arrived, for
        /// example "001|002|".
        /// </summary>
        private StringBuilder ChannelList = new StringBuilder(1000);
        /// <summary>
        /// Channel numbers changed since the last GetUpdateList call; one number can appear several
        /// times.
        /// </summary>
        private StringBuilder UpdateList = new StringBuilder(1000);


        public luaSirius()
        {
            sirius = new Sirius();
            sirius.RaiseSiriusEvent += new Sirius.Sirius_OnEvent(sirius_RaiseSiriusEvent);
            sirius.SiriusRadioPoweredOff += new Sirius.NoParamsEvent(sirius_SiriusRadioPoweredOff);
            dtChannels.Columns.AddRange(new DataColumn[] { column1, column2, column3, column4, column5});
        }

        /// <summary>
        /// Runs when the radio reports it has powered off; the port is closed, so the next PowerOn
        /// has to open it again.
        /// </summary>
        private void sirius_SiriusRadioPoweredOff()
        {
            status = siriusStatus.PoweredOff;
            sirius.Close();
        }

        private void sirius_RaiseSiriusEvent(Sirius.EventConstants EventID, string message, ref Sirius.SiriusTunerDataStructure TunerData, ref Sirius.SiriusChannelDataStructure ChannelData)
        {
            byte MyMsg;
            bool exists;
            // The lock covers the whole switch, so table and ChannelList changes do not interleave
            // with the readers that lock dtChannels.
            lock (dtChannels)
            switch (EventID)
            {
                case Sirius.EventConstants.SIRIUS_EVENT_ERROR_RADIO_NOT_FOUND:
                    status = siriusStatus.RadioNotFound;
                    sirius.Close();
                    break;
                case Sirius.EventConstants.SIRIUS_EVENT_COMM_ERROR:
                    status = siriusStatus.CommError;
                    fetchChannelInfo = false;
                    sirius.Close();
                    break;
                // Opening the port leads straight to powering on; READY is expected afterwards.
                case Sirius.EventConstants.SIRIUS_EVENT_PORT_OPEN:
                    sirius.PowerOn();
                    break;
                case Sirius.EventConstants.SIRIUS_EVENT_RADIO_NOT_ACTIVATED:
                    fetchChannelInfo = false;
                    status = siriusStatus.NotActivated;
                    sirius.TuneToChannel(184);
                    break;
                // Turns on automatic song and channel messages, asks for SID and signal,
                // optionally tunes the default channel, then starts the channel walk at channel 1.
                case Sirius.EventConstants.SIRIUS_EVENT_READY:
                    MyMsg = 0;
                    MyMsg |= (byte)Sirius.MessageFlags.SONG_INFO;
                    MyMsg |= (byte)Sirius.MessageFlags.CHANNEL_INFO;
                    MyMsg |= (byte)Sirius.MessageFlags.CHANNEL_INFO_LONG;                    
                    sirius.SetAutoMessages(MyMsg);
                    sirius.SetTimeZone(Sirius.TimeZones.Eastern, true);
                    sirius.GetSID();
                    sirius.GetSignalStrength();
                    if (MY_DEFAULT_CHANNEL > 0)
                    {
                        sirius.TuneToChannel(MY_DEFAULT_CHANNEL);
                    }
                    fetchChannelInfo = true;
                    channelFetchDone = false;
                    currentChannel = 0;
                    sirius.GetChannelInfo(1);
                    status = siriusStatus.ChannelFetching;
                    break;
                case Sirius.EventConstants.SIRIUS_EVENT_CHANNEL_ACTIVE:
                    if (!fetchChannelInfo) status = siriusStatus.Tuned;
                    break;
                // Only updates channels already in the table; an unknown channel is ignored here,
                // because rows are added only by CHANNEL_INFO.
                case Sirius.EventConstants.SIRIUS_EVENT_CHANNEL_CHANGED:
                    if (dtChannels.Rows.Count > 0)
                    {
                        foreach (DataRow row in dtChannels.Rows)
                        {                        
                            // Row keys are zero-padded text, so they are parsed back to numbers:
                            // "042" becomes 42.
                            if (Convert.ToByte(row[0].ToString(), 10) == ChannelData.ChannelNumber)
                            {
                               UpdateChannelRow(row , ChannelData);
                               UpdateSongRow(row, ChannelData) ;                               
                               break;
                            }
                        }
                    }
                    break;
                // Updates the row if the channel exists, otherwise appends a new row and adds the
                // channel to ChannelList.
                case Sirius.EventConstants.SIRIUS_EVENT_CHANNEL_INFO:               
                    currentChannel = ChannelData.ChannelNumber;
                    exists = false;
                    if (dtChannels.Rows.Count > 0)
                    {
                        foreach (DataRow row in dtChannels.Rows)
                        {
                            if (Convert.ToByte(row[0].ToString(), 10) == currentChannel)
                            {
                                UpdateChannelRow(row, ChannelData);
                                UpdateSongRow(row, ChannelData);
                                exists = true;
                                break;
                            }
                        }
                    }
                    if (!exists)
                    {
                        AddChannelRow(ChannelData);                        
                        AddToChannelList(ChannelData);
                    }
                    if (fetchChannelInfo)
                    {
                        // The walk stops when the reported channel equals the tuner's last
                        // channel; with a default channel set, that channel's info is requested
                        // again and the status becomes Tuned.
                        if (currentChannel == TunerData.LastChannel)
                        {
                            fetchChannelInfo = false;                            
                            channelFetchDone = true;
                            if(MY_DEFAULT_CHANNEL > 0)
                            {
                                sirius.GetChannelInfo(sirius.GetCurrentTunedChannel);
                                status = siriusStatus.Tuned;
                            }
                            else status = siriusStatus.PoweredOn;
                        }
                        else
                        {
                            // Asks for the next entry relative to the channel just received; the
                            // CHANNEL_INFO event it produces continues this loop.
                            sirius.GetChannelInfo(currentChannel, 1);
                            currentChannel = 0;                           
                        }
                    }
                    break;
                case Sirius.EventConstants.SIRIUS_EVENT_SONG_INFO:
                    if (dtChannels.Rows.Count > 0)
                    {
                        foreach (DataRow row in dtChannels.Rows)
                        {
                            if (Convert.ToByte(row[0].ToString(), 10) == ChannelData.ChannelNumber)
                            {
                                UpdateSongRow(row, ChannelData );       
                                break;
                            }
                        }
                    }
                    break;
                case Sirius.EventConstants.SIRIUS_EVENT_SID:
                    STD.SID = TunerData.SID;
                    break;
                case Sirius.EventConstants.SIRIUS_EVENT_DATE_TIME:
                    STD.SiriusDateTime = TunerData.SiriusDateTime;
                    break;
                case Sirius.EventConstants.SIRIUS_EVENT_SIG:
                    STD.OverAllSignal = TunerData.OverAllSignal;
                    STD.SatelliteSignal = TunerData.SatelliteSignal;
                    STD.TerrestrialSignal = TunerData.TerrestrialSignal;
                    break;
                // Besides setting the text, this pauses a running fetch while the signal is being
                // acquired and resumes it when the signal is acquired.
                case Sirius.EventConstants.SIRIUS_EVENT_ANTENNA_INFO:                    
                    if (TunerData.AntennaConnected)
                    {
                        if (TunerData.AcquiringSignal)
                        {
                            AntennaStatus = "Acquiring Signal...";
                            if (fetchChannelInfo) resumeFetch = true;
                        }
                        else if (TunerData.AcquiredSignal)
                        {
                            AntennaStatus = "Antenna Connected, Signal Acquired";
                            if (resumeFetch)
                            {
                                resumeFetch = false;
                                sirius.GetChannelInfo(currentChannel, 1);
                                currentChannel = 0;
                            }
                        }
                        else
                        {
                            AntennaStatus = "Antenna Connected";
                        }
                    }
                    else
                    {
                        AntennaStatus = "Antenna Disconnected";
                    }
                    break;
            }
        }

        /// <summary>
        /// Prefers the long channel name and falls back to the short one when the long name is
        /// empty, then fills artist, title and genre.
        /// </summary>
        private void UpdateChannelRow(DataRow row, Sirius.SiriusChannelDataStructure ChannelData)
        {
            if (ChannelData.LongChannelName.Length > 0)
                row[1] = ChannelData.LongChannelName;
            else
                row[1] = ChannelData.ShortChannelName;
            row[2] = ChannelData.Artist;
            row[3] = ChannelData.Title;
            row[4] = ChannelData.ShortGenreName;
            lock (UpdateList)
            {
                // Queues the row's channel number; AddChannelRow calls this too, so a newly added
                // channel is also reported as updated.
                if (UpdateList.Length + 4 < UpdateList.MaxCapacity) UpdateList.Append(row[0] + "|");
            }
        }

        /// <summary>
        /// Refreshes only artist and title, leaving the channel name and genre as they were.
        /// </summary>
        private void UpdateSongRow(DataRow row, Sirius.SiriusChannelDataStructure ChannelData)
        {            
            row[2] = ChannelData.Artist;
            row[3] = ChannelData.Title;            
            lock (UpdateList)
            {
                if (UpdateList.Length + 4 < UpdateList.MaxCapacity) UpdateList.Append(row[0] + "|");
            }
        }

        /// <summary>
        /// Pads to three digits: 7 gives "0007", and its last three characters are "007"; 184 gives
        /// "000184", which becomes "184".
        /// </summary>
        private string ToChannelString(int Number)
        {
            string ret = "000" + Convert.ToString(Number,10);            
            return ret.Substring(ret.Length - 3, 3);
        }

        /// <summary>
        /// The key is set before UpdateChannelRow runs, so the queued update entry already carries
        /// the formatted number.
        /// </summary>
        private void AddChannelRow(Sirius.SiriusChannelDataStructure ChannelData )
        {         
            DataRow r = dtChannels.NewRow();
            r[0] = ToChannelString(ChannelData.ChannelNumber);
            UpdateChannelRow(r, ChannelData);           
            dtChannels.Rows.Add(r);
        }

        private void AddToChannelList(Sirius.SiriusChannelDataStructure ChannelData)
        {
            ChannelList.Append(ToChannelString(ChannelData.ChannelNumber) + "|");
        }

        /// <summary>
        /// A positive port fixes the port and turns auto-search off; zero or less lets the radio
        /// object search. Open is only called when the radio is neither open nor powered, so
        /// otherwise the call only stores the settings.
        /// </summary>
        public void PowerOn(int comPort, int channelToTune)
        {
            MY_DEFAULT_CHANNEL = channelToTune;
            if (comPort > 0)
            {
               sirius.ComPort = comPort;
               sirius.AutoSearch = false;
            }
            else
            {                
               sirius.AutoSearch=true;
            }
            if (!sirius.IsOpen && !sirius.IsPowered)
            {
                status = siriusStatus.Busy;
                sirius.Open();
            }
        }

        /// <summary>
        /// Status stays Busy until the powered-off event sets PoweredOff.
        /// </summary>
        public void PowerOff()
        {
            if (sirius.IsPowered)
            {
                status = siriusStatus.Busy;
                 sirius.PowerOff();
            }
            else
            {
                status = siriusStatus.PoweredOff;
            }
        }

        public string GetStatus()
        {
            return status.ToString();
        }

        /// <summary>
        /// Status stays Tuning until a CHANNEL_ACTIVE event arrives outside a fetch; the call is
        /// ignored while unpowered.
        /// </summary>
        public void TuneUp()
        {
            if (sirius.IsPowered)
            {
                status = siriusStatus.Tuning;
                sirius.TuneUp();
            }
        }

        public void TuneDown()
        {
            if (sirius.IsPowered)
            {
                status = siriusStatus.Tuning;
                sirius.TuneDown();
            }
        }

        public void TuneToChannel(int channel)
        {
            if (sirius.IsPowered)
            {
                status = siriusStatus.Tuning;
                 sirius.TuneToChannel(channel);
            }
        }

        /// <summary>
        /// Returns the SID cached from the last SID event, which READY requests.
        /// </summary>
        public string GetSID()
        {
            if (!sirius.IsPowered)
            {
                return "";
            }
            return STD.SID;
        }

        public string GetChannelList()
        {
            if (!sirius.IsPowered)
            {
                return "";
            }
            // Takes the table lock because the event handler appends to ChannelList inside that
            // same lock.
            lock (dtChannels)
            return ChannelList.ToString();
        }

        /// <summary>
        /// Channel 0 means the currently tuned channel. The result has the form
        /// "042|Name|Artist|Title|Genre", or an empty string when the channel is not in the table.
        /// </summary>
        public string GetChannelInfo(int channel)
        {
            if (sirius.IsPowered && dtChannels.Rows.Count > 0)
            {
                if (channel == 0)
                    channel = sirius.GetCurrentTunedChannel;
                lock (dtChannels)
                foreach (DataRow row in dtChannels.Rows)
                {
                   if (Convert.ToByte(row[0].ToString(), 10) == channel)
                   {
                       return row[0] + "|" + row[1] + "|" + row[2] + "|" + row[3] + "|" + row[4];
                   }
                }
            }
            return "";
        }

        /// <summary>
        /// Format: overall|satellite|terrestrial|antenna text, for example "3|3|0|Antenna
        /// Connected, Signal Acquired".
        /// </summary>
        public string GetSignal()
        {
            if (sirius.IsPowered)
            {
                return STD.OverAllSignal.ToString() + "|" + STD.SatelliteSignal.ToString() + "|" + STD.TerrestrialSignal.ToString() + "|" + AntennaStatus;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Reading also empties the queue under its lock, so each change is reported once:
        /// "007|042|" is returned as "007|042".
        /// </summary>
        public string GetUpdateList()
        {
            string retVal;
            if (sirius.IsPowered)
            {
                lock (UpdateList)
                {
                    retVal = UpdateList.ToString();
                    UpdateList.Remove(0, UpdateList.Length);
                    retVal = retVal.TrimEnd('|');
                }
            }
            else
            {
                return "";
            }
            return retVal;
        }

        /// <summary>
        /// Appends each genre text that is not yet found anywhere in the accumulated string, giving
        /// a pipe-separated list without a trailing pipe.
        /// </summary>
        public string GetGenres()
        {
            StringBuilder g = new StringBuilder(1000);
            if (sirius.IsPowered && channelFetchDone && dtChannels.Rows.Count > 0)
            {
                lock (dtChannels)
                foreach (DataRow row in dtChannels.Rows)
                {
                    if (g.ToString().IndexOf(row["Genre"].ToString()) < 0)
                        g.Append(row["Genre"].ToString() + "|");
                }
                return g.ToString().TrimEnd('|');
            }
            return "";
        }

        /// <summary>
        /// Compares genres case-insensitively through ToUpper and returns the matching channel
        /// keys, such as "004|017".
        /// </summary>
        public string GetGenreList(string type)
        {
            StringBuilder g = new StringBuilder(1000);
            if (sirius.IsPowered && channelFetchDone && dtChannels.Rows.Count > 0)
            {
                lock (dtChannels)
                foreach (DataRow row in dtChannels.Rows)
                {
                    if (row["Genre"].ToString().ToUpper() == type.ToUpper())
                    {
                        g.Append(row[0] + "|");
                    }
                }
                return g.ToString().TrimEnd('|');
            }
            return "";
        }
    }
}

// Plays the Lua-scripted host: creates both libraries and calls them through their interfaces with strings.
using System;
using System.Threading;
using LanviRel;
using SiriusComm;

// Serial mode takes a config "name,baud[,databits,parity,stopbits]" and a mode such as GPS; an
// optional fourth argument is sent to the device as one line.
if (args.Length >= 3 && args[0] == "serial")
{
    IDDSerial serial = new DDSerial();
    Console.WriteLine("GetComPortList: " + serial.GetComPortList());
    Console.WriteLine("PortOpen: " + serial.PortOpen(args[1], args[2]));
    if (args.Length > 3)
        serial.PortWriteLine(args[3]);
    // The two-second wait gives the device time to answer before the buffers are read once each,
    // with no retry.
    Thread.Sleep(2000);
    Console.WriteLine("PortRead: " + serial.PortRead());
    Console.WriteLine("ReadGPGGA: " + serial.ReadGPGGA());
    Console.WriteLine("ReadGPRMC: " + serial.ReadGPRMC());
    serial.PortClose();
    Console.WriteLine("PortIsOpen: " + serial.PortIsOpen);
}
else if (args.Length == 3 && args[0] == "sirius")
{
    IluaSirius sirius = new luaSirius();
    int channel = Convert.ToInt32(args[2]);
    // Polls every 100 ms while a passing state is reported, giving up after 100 polls (about 10
    // s), then prints the final status.
    Action settle = () =>
    {
        for (int i = 0; i < 100 && (sirius.GetStatus() == "Busy" || sirius.GetStatus() == "ChannelFetching" || sirius.GetStatus() == "Tuning"); i++)
            Thread.Sleep(100);
        Console.WriteLine("GetStatus: " + sirius.GetStatus());
    };
    sirius.PowerOn(Convert.ToInt32(args[1]), channel);
    settle();
    Console.WriteLine("GetSID: " + sirius.GetSID());
    Console.WriteLine("GetSignal: " + sirius.GetSignal());
    Console.WriteLine("GetChannelList: " + sirius.GetChannelList());
    Console.WriteLine("GetChannelInfo(0): " + sirius.GetChannelInfo(0));
    string genres = sirius.GetGenres();
    Console.WriteLine("GetGenres: " + genres);
    // Uses the first genre from the pipe-separated list; if the list is empty, Split yields one
    // empty string and GetGenreList("") is called.
    Console.WriteLine("GetGenreList(" + genres.Split('|')[0] + "): " + sirius.GetGenreList(genres.Split('|')[0]));
    Console.WriteLine("GetUpdateList: " + sirius.GetUpdateList());
    // Each tune is followed by settle, so GetChannelInfo(0) reports the channel that was reached;
    // the last step returns to the requested channel.
    foreach (Action tune in new Action[] { sirius.TuneUp, sirius.TuneDown, () => sirius.TuneToChannel(channel) })
    {
        tune();
        settle();
        Console.WriteLine("GetChannelInfo(0): " + sirius.GetChannelInfo(0));
    }
    sirius.PowerOff();
    settle();
}
else
{
    Console.WriteLine("usage: serial <name,baud[,databits,parity,stopbits]> <mode> [line] | sirius <port> <channel>");
    // With top-level statements, the returned value becomes the process exit code.
    return 1;
}
return 0;

// Stand-in for the maker's firmware programmer usbhprg.exe, started by the desktop program's firmware updater as
// usbhprg.exe COM3!d 38400 "file.s19". It reads the S19 file named last, prints "Programming N%"
// lines as it goes through the S-records and exits 0; it programs nothing. A file that is missing
// or holds no S-records gives an error line and exit code 1.
using System;
using System.IO;
using System.Linq;

if (args.Length == 0 || !File.Exists(args[^1]))
{
    Console.Error.WriteLine("usage: usbhprg PORT!d BAUD \"file.s19\" (file not found)");
    return 1;
}

var records = File.ReadAllLines(args[^1]).Where(l => l.Length > 1 && l[0] == 'S' && char.IsDigit(l[1])).ToList();
if (records.Count == 0)
{
    Console.Error.WriteLine("No S-records in " + args[^1]);
    return 1;
}

Console.WriteLine("Connecting to " + args[0].Split('!')[0]);
int last = -1;
for (int i = 1; i <= records.Count; i++)
{
    int percent = i * 100 / records.Count;
    if (percent != last)
    {
        Console.WriteLine("Programming " + percent + "%");
        last = percent;
    }
}
Console.WriteLine("Done");
return 0;

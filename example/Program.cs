/*
 * Writes three keys into two sections through one TelvaFen instance, saves them with WriteINIFile,
 * then reads the same path back with a second instance and prints each value. It exits with 2 when
 * no path is given and 1 when any write, the save or the reads report an error.
 */
using System;
using nsTelvaFen;

// INIファイルに値を書いて保存し、読み戻して表示する例
// usage: dotnet run --project example -- demo.ini
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Example <file.ini>");
            return 2;
        }
        TelvaFen sIni = new TelvaFen(args[0]);

        // The || chain stops at the first call that returns false, so ErrorMessage describes that
        // call and the later writes and the save are skipped.
        if (sIni.WritePrivateProfileString("PlayList", "Title", "Morning") == false
            || sIni.WritePrivateProfileString("PlayList", "Count", "12") == false
            || sIni.WritePrivateProfileString("RepeatSettings", "Mode", "All") == false
            || sIni.WriteINIFile() == false)
        {
            Console.Error.WriteLine("error: " + sIni.ErrorMessage);
            return 1;
        }

        // A separate instance on the same path reads the file, so the printed values come from
        // what was saved.
        TelvaFen sRead = new TelvaFen(args[0]);
        Console.WriteLine("PlayList.Title = " + sRead.GetPrivateProfileString("PlayList", "Title", ""));
        Console.WriteLine("PlayList.Count = " + sRead.GetPrivateProfileString("PlayList", "Count", "0"));
        Console.WriteLine("RepeatSettings.Mode = " + sRead.GetPrivateProfileString("RepeatSettings", "Mode", ""));
        // The reads return their defaults on failure, so ErrorMessage is checked once after all
        // three.
        if (sRead.ErrorMessage.Length > 0)
        {
            Console.Error.WriteLine("error: " + sRead.ErrorMessage);
            return 1;
        }
        return 0;
    }
}

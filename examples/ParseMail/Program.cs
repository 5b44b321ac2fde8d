// Does what the native caller does: parses the mail file named on the command line (a Windows
// path, which MONO_IOMAP=all maps) through the COM interface IMcGSEMailParser.
using System;
using McGSETNEFParser;

class Program
{
    static void Main(string[] args)
    {
        IMcGSEMailParser parser = new McCGSETNEFParser();
        int nBodyLength;
        string strBodyType, strTo, strCC;
        bool bRet = parser.ParseMail(args[0], out nBodyLength, out strBodyType, out strTo, out strCC);
        Console.WriteLine("Return value: " + bRet);
        Console.WriteLine("Body length: " + nBodyLength);
        Console.WriteLine("Body type: " + strBodyType);
        Console.WriteLine("To: " + strTo);
        Console.WriteLine("CC: " + strCC);
    }
}

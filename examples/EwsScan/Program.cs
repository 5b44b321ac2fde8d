// Does what the on-demand scanner does through the COM interface IMcEWSInterface:
//   EwsScan.exe <user> <password> mailbox <address> [delete <n> | update <n> <MIME file>]
//   EwsScan.exe <user> <password> public <path> [recursive] [delete <n> | update <n> <MIME file>]
//   EwsScan.exe <user> <password> folders <path>
// n counts the items as the walk returns them, from 0.
using System;
using System.IO;
using MelleLio;

class Program
{
    static void Main(string[] args)
    {
        IMcEWSInterface ews = new McCEWSWrapper();
        Console.WriteLine("init: " + ews.init(args[0], args[1]));
        int next = 4;
        if (args[2] == "folders")
        {
            string[] folders;
            Console.WriteLine("getPubFolderList: " + ews.getPubFolderList(args[3], out folders) + " " + string.Join(", ", folders));
            return;
        }
        if (args[2] == "mailbox")
        {
            Console.WriteLine("initFolder: " + ews.initFolder(args[3]));
        }
        else
        {
            bool recursive = args.Length > 4 && args[4] == "recursive";
            ews.initPubFolder(args[3], recursive);
            next = recursive ? 5 : 4;
        }
        int target = args.Length > next + 1 ? int.Parse(args[next + 1]) : -1;

        McItem item;
        int numItems = 0;
        int ret = ews.getFirstItem(out item, ref numItems);
        Console.WriteLine("getFirstItem: " + ret + ", items: " + numItems);
        for (int n = 0; ret == 0; n++, ret = ews.getNextItem(out item))
        {
            Console.WriteLine("[" + n + "] index " + item.itIndex + ", received " + item.dtRec + ", id " + item.strItemId);
            Console.WriteLine("    subject: " + item.strAProps[0] + ", sender: " + item.strAProps[1] + ", to: " + item.strAProps[2] + ", cc: " + item.strAProps[3] + ", MIME: " + item.strMail.Length + " chars");
            if (n != target) continue;
            if (args[next] == "delete")
                Console.WriteLine("deleteItem: " + ews.deleteItem(item.itIndex));
            else
                Console.WriteLine("updateItem: " + ews.updateItem(item.itIndex, File.ReadAllText(args[next + 2])));
        }
    }
}

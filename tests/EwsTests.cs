/*
 * Exercises the EWS wrapper against a mailbox store made of folders of .eml files, which the
 * constructor points EWS_STORE at. Each test connects with init and picks a mailbox with
 * initFolder or a public folder with initPubFolder. It then walks the items with getFirstItem and
 * getNextItem. deleteItem and updateItem are called from inside the walk because they take the
 * item's itIndex, which is only an index within the current batch, whose size the OnDemand
 * MultiplesOf value fixes at 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Xml.Linq;
using MelleLio;
using Xunit;

public class EwsTests : TestFolder
{
    private const string Admin = "admin@example.com";
    private const string User = "user@example.com";

    public EwsTests()
    {
        // The EWS traces are written to the current folder.
        Environment.CurrentDirectory = Folder;
        Environment.SetEnvironmentVariable("EWS_STORE", Path.Combine(Folder, "store"));
        // A batch size of 2 makes five messages arrive with indexes 0, 1, 0, 1, 0, as the first
        // walk test checks.
        SetValue(@"SOFTWARE\ZenleRen\GroupShield for Exchange\OnDemand", "MultiplesOf", 2);
        // Gives the admin account a mailbox folder in the store, which init needs in order to log
        // in.
        Directory.CreateDirectory(Path.Combine(Folder, "store", Admin));
    }

    private string Put(string folder, string name, string subject)
    {
        // folder is a slash-separated path under the store that starts with a mailbox address or
        // PublicFolders; any missing folders are created.
        string path = Path.Combine(Folder, "store", folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "From: Alice <alice@example.com>\r\nTo: Bob <bob@example.com>, carol@example.com\r\n" +
            "Cc: dave@example.com\r\nSubject: " + subject + "\r\nDate: Mon, 7 Dec 2026 10:00:00 +0000\r\n\r\nbody\r\n");
        return path;
    }

    private static IMcEWSInterface Connect()
    {
        IMcEWSInterface ews = new McCEWSWrapper();
        Assert.Equal(0, ews.init(Admin, "password"));
        return ews;
    }

    /// <summary>Walks the items as the scanner does, handing each to onItem while its batch is current.</summary>
    private static List<McItem> Walk(IMcEWSInterface ews, Action<McItem> onItem = null)
    {
        List<McItem> items = new List<McItem>();
        McItem item;
        int numItems = 0;
        // getFirstItem fills numItems with the total count; a nonzero return from either call ends
        // the walk.
        for (int ret = ews.getFirstItem(out item, ref numItems); ret == 0; ret = ews.getNextItem(out item))
        {
            items.Add(item);
            if (onItem != null) onItem(item);
        }
        Assert.Equal(items.Count, numItems);
        return items;
    }

    private void PutMailbox()
    {
        Put(User + "/Inbox", "1.eml", "m1");
        Put(User + "/Inbox", "2.eml", "m2");
        Put(User + "/Sent", "3.eml", "m3");
        Put(User + "/Sent", "4.eml", "m4");
        Put(User + "/Archive", "5.eml", "m5");
    }

    [Fact]
    public void Mailbox_walk_returns_every_message_once_in_batches_of_MultiplesOf()
    {
        PutMailbox();
        IMcEWSInterface ews = Connect();
        Assert.Equal(0, ews.initFolder(User));

        List<McItem> items = Walk(ews);

        // The walk order across folders is not fixed, so subjects are sorted before they are
        // compared.
        Assert.Equal(new[] { "m1", "m2", "m3", "m4", "m5" }, items.Select(item => item.strAProps[0]).OrderBy(s => s));
        Assert.Equal(new[] { 0, 1, 0, 1, 0 }, items.Select(item => item.itIndex));
        McItem first = items.Single(item => item.strAProps[0] == "m1");
        // The properties start with the subject and the bare sender address. The To and Cc lists
        // follow, rejoined with commas and no space, where an address given without a display name
        // is repeated as its own name.
        Assert.Equal(new[] { "m1", "alice@example.com", "Bob <bob@example.com>,carol@example.com <carol@example.com>", "dave@example.com <dave@example.com>" }, first.strAProps.Take(4));
        Assert.Equal(File.ReadAllText(Path.Combine(Folder, "store", User, "Inbox", "1.eml")), first.strMail);
        Assert.Equal(new DateTime(2026, 12, 7, 10, 0, 0, DateTimeKind.Utc).ToLocalTime(), first.dtRec);
    }

    [Fact]
    public void Mailbox_with_an_AllItems_folder_is_walked_through_it_alone()
    {
        // When a mailbox has an AllItems folder, Inbox is not walked as well, so only one message
        // comes back.
        Put(User + "/AllItems", "1.eml", "all");
        Put(User + "/Inbox", "2.eml", "inbox");
        IMcEWSInterface ews = Connect();
        ews.initFolder(User);

        Assert.Equal(new[] { "all" }, Walk(ews).Select(item => item.strAProps[0]));
    }

    [Theory]
    [InlineData("A", false, new[] { "a" })]
    [InlineData("A", true, new[] { "a", "b", "c" })]
    [InlineData("A/X", true, new string[0])]  // no such folder
    public void Public_folder_walk_returns_its_posts_and_its_subfolders_when_recursive(string folder, bool recursive, string[] subjects)
    {
        Put("PublicFolders/A", "1.eml", "a");
        Put("PublicFolders/A/B", "2.eml", "b");
        Put("PublicFolders/A/B/C", "3.eml", "c");
        IMcEWSInterface ews = Connect();
        // The return value is not checked: for A/X, which does not exist, the walk simply yields
        // nothing.
        ews.initPubFolder(folder, recursive);

        Assert.Equal(subjects, Walk(ews).Select(item => item.strAProps[0]).OrderBy(s => s));
    }

    [Fact]
    public void GetPubFolderList_names_the_subfolders()
    {
        Put("PublicFolders/A/B", "1.eml", "b");
        Directory.CreateDirectory(Path.Combine(Folder, "store", "PublicFolders", "A", "D"));
        string[] folders;

        // Only the direct subfolders of A are counted and named, including the empty D, so the
        // result is two.
        Assert.Equal(2, Connect().getPubFolderList("A", out folders));
        Assert.Equal(new[] { "B", "D" }, folders);
    }

    [Fact]
    public void DeleteItem_removes_the_item_from_the_store()
    {
        PutMailbox();
        IMcEWSInterface ews = Connect();
        ews.initFolder(User);

        // The delete happens while m4's batch is current, using m4's index within that batch.
        Walk(ews, item => { if (item.strAProps[0] == "m4") Assert.Equal(0, ews.deleteItem(item.itIndex)); });

        Assert.False(File.Exists(Path.Combine(Folder, "store", User, "Sent", "4.eml")));
        Assert.Equal(4, Directory.GetFiles(Path.Combine(Folder, "store", User), "*.eml", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void UpdateItem_writes_the_new_MIME_and_a_post_becomes_IPM_Post_EmailList()
    {
        string path = Put("PublicFolders/A", "1.eml", "a");
        IMcEWSInterface ews = Connect();
        ews.initPubFolder("A", false);
        string mime = "From: scanner@example.com\r\nSubject: cleaned\r\n\r\nclean\r\n";

        Walk(ews, item => Assert.Equal(0, ews.updateItem(item.itIndex, mime)));

        Assert.Equal(mime, File.ReadAllText(path));
        // The store keeps the message class in a .class file beside the message.
        Assert.Equal("IPM.Post.EmailList", File.ReadAllText(path + ".class"));
    }

    [Fact]
    public void The_server_certificate_may_have_an_untrusted_root_but_not_another_name()
    {
        Connect();
        RemoteCertificateValidationCallback check = ServicePointManager.ServerCertificateValidationCallback;

        // Connect installs the process-wide certificate callback, which is called here with nulls
        // for the sender, certificate and chain and judged by the policy errors passed.
        Assert.True(check(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(check(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));
    }

    [Fact]
    public void A_mailbox_that_does_not_exist_and_a_walk_before_init_fail()
    {
        Assert.Equal(-1, Connect().initFolder("nobody@example.com"));
        McItem item;
        int numItems = 0;
        Assert.Equal(-1, new McCEWSWrapper().getFirstItem(out item, ref numItems));
    }

    [Fact]
    public void Without_the_trace_key_MelleLio_logs_into_the_temp_folder_and_saves_the_EWS_traces()
    {
        // A random user makes the log line unique, since MelleLio.txt in the temp folder is shared
        // across runs. No trace key exists, because Dispose removes the registry keys after each
        // test.
        string user = Path.GetRandomFileName() + "@example.com";
        Directory.CreateDirectory(Path.Combine(Folder, "store", user));

        new McCEWSWrapper().init(user, "password");

        Assert.Contains("init called usr: " + user, File.ReadAllText(Path.Combine(Path.GetTempPath(), "MelleLio.txt")));
        // The traces land in Folder because the constructor made it the current directory.
        Assert.Equal("GetUserSettings", XDocument.Load(Path.Combine(Folder, "EwsRequest.xml")).Root.Name.LocalName);
        Assert.Equal("GetUserSettingsResponse", XDocument.Load(Path.Combine(Folder, "EwsResponse.xml")).Root.Name.LocalName);
    }
}

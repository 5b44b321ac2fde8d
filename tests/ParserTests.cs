/*
 * Runs the mail parser on .eml files written from one multipart template, with the attachment name
 * filled in per test. It checks the fields the parser returns, the body.txt and attachment it
 * writes beside the mail, and its log. Logging follows the trace registry key: level switches it
 * on, and merpath sets the folder that holds McGSEMailParser.txt. TestFolder removes the key after
 * each test.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using McGSETNEFParser;
using Xunit;

public class ParserTests : TestFolder
{
    /// <summary>
    /// {0} is the attachment file name; the body is quoted-printable UTF-8 and the attachment is
    /// the base64 of the bytes 0 to 3.
    /// </summary>
    private const string Mail =
        "From: Alice <alice@example.com>\r\nTo: Bob <bob@example.com>, carol@example.com\r\nCc: dave@example.com\r\n" +
        "Bcc: eve@example.com\r\nSubject: Report\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"XYZ\"\r\n\r\n" +
        "--XYZ\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\nCaf=C3=A9 report\r\n" +
        "--XYZ\r\nContent-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=\"{0}\"\r\n" +
        "Content-Transfer-Encoding: base64\r\n\r\nAAECAw==\r\n--XYZ--\r\n";

    private bool Parse(string fileName, string attachmentName, out int nBodyLength, out string strBodyType, out string strTo, out string strCC)
    {
        // With a null attachment name nothing is written, so the parser reads whatever file is
        // already there, or none at all.
        if (attachmentName != null)
            File.WriteAllText(Path.Combine(Folder, fileName), string.Format(Mail, attachmentName));
        IMcGSEMailParser parser = new McCGSETNEFParser();
        // The native caller passes a Windows path; MONO_IOMAP maps it.
        return parser.ParseMail(Path.Combine(Folder, fileName).Replace('/', '\\'), out nBodyLength, out strBodyType, out strTo, out strCC);
    }

    private void SetTrace(int level)
    {
        SetValue(TraceKey, "level", level);
        SetValue(TraceKey, "merpath", Folder);
    }

    [Fact]
    public void ParseMail_returns_the_fields_writes_body_and_attachment_and_logs_with_the_trace_key()
    {
        SetTrace(1);
        int nBodyLength;
        string strBodyType, strTo, strCC;

        Assert.True(Parse("message.eml", "report.bin", out nBodyLength, out strBodyType, out strTo, out strCC));

        Assert.Equal("Café report", File.ReadAllText(Path.Combine(Folder, "body.txt")));
        // The length counts characters: "Café report" is 11 characters but 12 bytes in UTF-8.
        Assert.Equal(11, nBodyLength);
        Assert.Equal("Text", strBodyType);
        // Display names are dropped, addresses are joined with semicolons, and the Bcc address
        // appears in neither list.
        Assert.Equal("bob@example.com;carol@example.com", strTo);
        Assert.Equal("dave@example.com", strCC);
        Assert.Equal(new byte[] { 0, 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Folder, "report.bin")));
        string firstLine = File.ReadLines(Path.Combine(Folder, "McGSEMailParser.txt")).First();
        Assert.Matches(new Regex(@"^\d+:\d+, \d\d:\d\d:\d\d\.\d+, Thread ID: \d+, Level: Info, File path to process is : "), firstLine);
    }

    [Fact]
    public void ParseMail_of_a_missing_file_or_a_mail_it_cannot_parse_returns_false()
    {
        int nBodyLength;
        string strBodyType, strTo, strCC;
        Assert.False(Parse("missing.eml", null, out nBodyLength, out strBodyType, out strTo, out strCC));

        File.WriteAllText(Path.Combine(Folder, "nofrom.eml"), "To: bob@example.com\r\nSubject: s\r\n\r\nbody\r\n");
        // A mail with no From header is rejected even though the file exists.
        Assert.False(Parse("nofrom.eml", null, out nBodyLength, out strBodyType, out strTo, out strCC));
    }

    [Fact]
    public void An_attachment_name_with_folder_parts_lands_in_the_mail_folder()
    {
        int nBodyLength;
        string strBodyType, strTo, strCC;
        Directory.CreateDirectory(Path.Combine(Folder, "mail"));

        // The ../ part of the attachment name is not followed; the file is written into the mail's
        // own folder.
        Assert.True(Parse("mail/message.eml", "../outside.bin", out nBodyLength, out strBodyType, out strTo, out strCC));

        Assert.True(File.Exists(Path.Combine(Folder, "mail", "outside.bin")));
        Assert.False(File.Exists(Path.Combine(Folder, "outside.bin")));
    }

    [Fact]
    public void Nothing_is_logged_with_level_0()
    {
        SetTrace(0);
        int nBodyLength;
        string strBodyType, strTo, strCC;

        Assert.True(Parse("message.eml", "report.bin", out nBodyLength, out strBodyType, out strTo, out strCC));

        Assert.False(File.Exists(Path.Combine(Folder, "McGSEMailParser.txt")));
    }

    [Fact]
    public void The_log_is_rolled_over_once_past_1000000_bytes()
    {
        SetTrace(1);
        // Prefilling exactly 1000000 bytes puts the log at the limit, so this parse's lines push
        // it past. The whole file then becomes the single McGSEMailParser_ backup, leaving a new
        // log that holds only this run's lines.
        File.WriteAllText(Path.Combine(Folder, "McGSEMailParser.txt"), new string('x', 1000000));
        int nBodyLength;
        string strBodyType, strTo, strCC;

        Assert.True(Parse("message.eml", "report.bin", out nBodyLength, out strBodyType, out strTo, out strCC));

        string backup = Assert.Single(Directory.GetFiles(Folder, "McGSEMailParser_*.txt"));
        Assert.True(new FileInfo(backup).Length > 1000000);
        Assert.InRange(new FileInfo(Path.Combine(Folder, "McGSEMailParser.txt")).Length, 1, 100000);
    }
}

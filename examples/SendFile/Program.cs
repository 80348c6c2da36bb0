// Example: signs in to a SelveNor server, uploads a file, sends it in a message and prints the
// server's reply.
// Usage: mono SendFile.exe SERVER_URL EMAIL PASSWORD FILE RECIPIENT
using System;
using System.IO;
using SelveNor;
using SelveNor.Fta;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Exactly five arguments are required; any other count prints the usage and ends with exit
        // code 2 before any setting is touched.
        if (args.Length != 5)
        {
            Console.Error.WriteLine("usage: SendFile.exe SERVER_URL EMAIL PASSWORD FILE RECIPIENT");
            return 2;
        }

        var settings = SharedSettings.CurrentInstance;
        settings.DefaultBaseUrl = args[0];
        settings.UserName = args[1];
        using (var uploader = new UploaderWithAutoTrackingAttachments(ClassFactory.Instance))
        {
            uploader.CheckLogOn(settings, args[2]);

            var file = Path.GetFullPath(args[3]);
            // The cast requires the factory's upload state service to be an
            // UploadSessionStorageXml; any other implementation throws InvalidCastException here.
            var storage = (UploadSessionStorageXml)ClassFactory.Instance.UploadAttachmentStateFactory;
            var session = storage.PickOrCreateSession(file, Path.GetFileName(file), false);
            var id = uploader.UploadAttachment(session, (position, statistics) =>
                Console.WriteLine("uploaded {0} of {1}", Utils.GetFileSize(position.ChunkUploadedBytes), Utils.GetFileSize(position.FileLength)), null);
            Console.WriteLine("attachment " + id);

            var footnote = uploader.SendMessage(new[] { args[4] }, null, null, Path.GetFileName(file), "Sent with the SelveNor library",
                new SendMessageOptions { NotifyRecipients = NotifyRecipientMode.SendSecureMessage }, null);
            // SendMessage gives a nullable FootnoteInfo; when it has no value the program prints
            // "no reply" instead of the footnote's plain text.
            Console.WriteLine(footnote.HasValue ? footnote.Value.Plaintext : "no reply");
        }
        // Exit code 0 is reached only when no call above threw; an exception leaves Main after the
        // using block has disposed the uploader.
        return 0;
    }
}

// Stand-in network printer: listens on 127.0.0.1:<port> for raw (ESC/POS) print jobs and keeps each one in a folder as readable text.
using System.Net;
using System.Net.Sockets;
using System.Text;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: GarmeTo.POS.Printer <port> [jobs folder]");
    return 2;
}
var folder = Path.GetFullPath(args.Length > 1 ? args[1] : "printer-jobs");
Directory.CreateDirectory(folder);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Printer listening on 127.0.0.1:{port}; jobs go to {folder}");
var count = Directory.GetFiles(folder, "job-*.txt").Length;
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    var n = Interlocked.Increment(ref count);
    _ = Task.Run(async () =>
    {
        using (client)
        {
            // One connection is one job: everything until the sender closes.
            var bytes = new MemoryStream();
            await client.GetStream().CopyToAsync(bytes);
            var path = Path.Combine(folder, $"job-{n:D4}.txt");
            await File.WriteAllTextAsync(path + ".part", Job.Text(bytes.ToArray()));
            File.Move(path + ".part", path);
            Console.WriteLine($"job {n}: {bytes.Length} bytes -> {path}");
        }
    });
}

static class Job
{
    /// <summary>The printed text: ESC and GS commands dropped, line feeds kept, other bytes shown as '?'.</summary>
    public static string Text(byte[] b)
    {
        var s = new StringBuilder();
        for (var i = 0; i < b.Length; i++)
        {
            var c = b[i];
            if (c == 0x1B && i + 1 < b.Length)
                i += 1 + (char)b[i + 1] switch { '@' or '2' => 0, 'p' => 3, _ => 1 };
            else if (c == 0x1D && i + 1 < b.Length)
                i += 1 + (b[i + 1] == 'V' && i + 2 < b.Length && b[i + 2] >= 65 ? 2 : 1);
            else if (c == '\n' || (c >= 0x20 && c < 0x7F)) s.Append((char)c);
            else if (c != '\r') s.Append('?');
        }
        return s.ToString();
    }
}

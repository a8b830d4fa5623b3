/*
 * Does the part of the download service that calls this library: claims a part file, copies a
 * source file into it in 16 KiB blocks through a live-streaming ProgressOutbox, then appends the
 * resume metadata trailer and reads it back.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Downloader;

internal static class Program
{
    private const int BlockSize = 16 * 1024;
    private const long LiveLimit = 64 * 1024;

    private static async Task<int> Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- SOURCE PART");
            return 2;
        }

        string source = args[0], part = args[1];
        if (!TempFileClaims.TryClaim(part, CancellationToken.None))
        {
            Console.Error.WriteLine($"{part} is claimed already");
            return 1;
        }

        try
        {
            var outbox = new ProgressOutbox(
                (progressed, total, _) => Console.WriteLine($"block of {progressed} bytes, {total} bytes in all"),
                () => true);
            outbox.Start(0, liveStreaming: true, LiveLimit, newFile: true);

            using (var input = File.OpenRead(source))
            using (var output = File.Create(part))
            {
                var buffer = new byte[BlockSize];
                while (true)
                {
                    await outbox.StreamRoom.WaitWhilePausedAsync();
                    int read = await input.ReadAsync(buffer);
                    if (read == 0)
                        break;
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    // The observer gets its own copy, since the buffer is reused for the next block.
                    outbox.OnWritten(read, buffer.AsSpan(0, read).ToArray());
                }

                while (!outbox.IsIdle)
                    await Task.Delay(10);

                var json = JsonSerializer.SerializeToUtf8Bytes(new { file = Path.GetFileName(source), bytes = outbox.Written });
                await output.WriteAsync(ResumeMetadata.Pack(json));
            }

            using (var reader = File.OpenRead(part))
            {
                reader.Position = outbox.Written;
                var tail = new byte[reader.Length - outbox.Written];
                reader.ReadExactly(tail);
                var (prefix, length) = ResumeMetadata.Unpack(tail);
                Console.WriteLine($"trailer: prefix {prefix}, length {length}, json {Encoding.UTF8.GetString(tail, prefix, length)}");
            }
            return 0;
        }
        finally
        {
            TempFileClaims.Release(part);
        }
    }
}

// The newer .NET APIs that the configurator calls, filled in for net48 (the library's
// Polyfills.cs covers the ones both share), so that the calling lines stay as they are.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

internal static class SetupPolyfills
{
    extension(Environment)
    {
        public static int ProcessId => Process.GetCurrentProcess().Id;

        public static string? ProcessPath => Process.GetCurrentProcess().MainModule?.FileName;
    }

    extension(RandomNumberGenerator)
    {
        public static byte[] GetBytes(int count)
        {
            var bytes = new byte[count];
            using var generator = RandomNumberGenerator.Create();
            generator.GetBytes(bytes);
            return bytes;
        }

        /// <summary>An unbiased integer in [0, toExclusive).</summary>
        public static int GetInt32(int toExclusive)
        {
            var limit = uint.MaxValue - uint.MaxValue % (uint)toExclusive;
            uint value;
            do value = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4), 0);
            while (value >= limit);
            return (int)(value % (uint)toExclusive);
        }

        public static void Shuffle<T>(Span<T> values)
        {
            for (var i = values.Length - 1; i > 0; i--)
            {
                var j = RandomNumberGenerator.GetInt32(i + 1);
                (values[i], values[j]) = (values[j], values[i]);
            }
        }
    }

    extension(File)
    {
        public static Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken = default)
            => Task.Run(() => File.ReadAllBytes(path), cancellationToken);

        public static Task<string> ReadAllTextAsync(string path, Encoding encoding, CancellationToken cancellationToken = default)
            => Task.Run(() => File.ReadAllText(path, encoding), cancellationToken);

        public static Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken = default)
            => Task.Run(() => File.WriteAllBytes(path, bytes), cancellationToken);
    }

    extension<TKey, TValue>(IReadOnlyDictionary<TKey, TValue> dictionary)
    {
        public TValue? GetValueOrDefault(TKey key) => dictionary.TryGetValue(key, out var value) ? value : default;
    }

    extension(ProcessStartInfo info)
    {
        /// <summary>Arguments added here are quoted into <see cref="ProcessStartInfo.Arguments"/>.</summary>
        public ICollection<string> ArgumentList => new ArgumentAppender(info);
    }

    extension(TcpListener listener)
    {
        public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(listener.Stop))
            {
                try
                {
                    return await listener.AcceptTcpClientAsync();
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }
    }

    extension(StreamReader reader)
    {
        public Task<string?> ReadLineAsync(CancellationToken cancellationToken) => reader.ReadLineAsync()!;
    }

    extension(Stream stream)
    {
        public Task WriteAsync(byte[] buffer, CancellationToken cancellationToken)
            => stream.WriteAsync(buffer, 0, buffer.Length, cancellationToken);
    }

    extension(HttpContent content)
    {
        public Task<byte[]> ReadAsByteArrayAsync(CancellationToken cancellationToken) => content.ReadAsByteArrayAsync();

        public Task CopyToAsync(Stream target, CancellationToken cancellationToken) => content.CopyToAsync(target);
    }

    extension(string text)
    {
        public string[] Split(char separator, StringSplitOptions options) => text.Split(new[] { separator }, options);

        public string[] Split(char separator, int count) => text.Split(new[] { separator }, count);
    }

    extension(nint)
    {
        public static nint Zero => 0;
    }

    extension(nint value)
    {
        public int ToInt32() => (int)value;
    }

    extension(TextBox box)
    {
        /// <summary>net48's TextBox has no placeholder: the hint is kept as the box's accessible description.</summary>
        public string PlaceholderText
        {
            get => box.AccessibleDescription ?? string.Empty;
            set => box.AccessibleDescription = value;
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>net48's dialog always shows the description in its body.</summary>
        public bool UseDescriptionForTitle
        {
            get => false;
            set { }
        }

        /// <summary>net48's dialog starts from <see cref="FolderBrowserDialog.SelectedPath"/>.</summary>
        public string InitialDirectory
        {
            get => dialog.SelectedPath;
            set => dialog.SelectedPath = value;
        }
    }

    private sealed class ArgumentAppender(ProcessStartInfo info) : List<string>, ICollection<string>
    {
        void ICollection<string>.Add(string argument)
        {
            Add(argument);
            var quoted = EvvaDor.WindowsFlow.Setup.Elevation.Quote(argument);
            info.Arguments = string.IsNullOrEmpty(info.Arguments) ? quoted : info.Arguments + " " + quoted;
        }
    }
}

/// <summary>net48's TcpListener is not IDisposable; as in newer .NET, disposing it stops it.</summary>
internal sealed class TcpListener(IPAddress address, int port) : System.Net.Sockets.TcpListener(address, port), IDisposable
{
    public void Dispose() => Stop();
}

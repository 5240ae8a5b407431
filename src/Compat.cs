/*
 * Working equivalents of the newer .NET members the code uses that .NET Framework 4.8, Mono 6.8
 * (its own Windows Forms is referenced) and the referenced packages lack. Missing members are
 * C# 14 extension members; missing framework types are declared in their own namespaces. Where the
 * running framework has the real member (found by reflection), that member is used.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.WebSockets;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler calls GetSubArray for <c>array[a..b]</c>. The slice keeps the source's element
    /// type, so a slice of a derived-type array stays assignable the same way.
    /// </summary>
    internal static class RuntimeHelpers
    {
        // Declaring this type hides the framework's from the compiler, which also emits these two
        // members (for "fixed" over a string and for constant array data), so they forward to
        // the runtime's own; its string offset differs between .NET Framework and Mono.
        static readonly Type Real = typeof(object).Assembly.GetType("System.Runtime.CompilerServices.RuntimeHelpers")!;
        public static int OffsetToStringData { get; } = (int)Real.GetProperty(nameof(OffsetToStringData))!.GetValue(null)!;
        static readonly Action<Array, RuntimeFieldHandle> Initialize =
            (Action<Array, RuntimeFieldHandle>)Delegate.CreateDelegate(typeof(Action<Array, RuntimeFieldHandle>), Real.GetMethod(nameof(InitializeArray))!);
        public static void InitializeArray(Array array, RuntimeFieldHandle field) => Initialize(array, field);

        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = typeof(T[]) == array.GetType() ? new T[length] : (T[])Array.CreateInstance(array.GetType().GetElementType()!, length);
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}

namespace System.Net.WebSockets
{
    internal readonly struct ValueWebSocketReceiveResult(int count, WebSocketMessageType messageType, bool endOfMessage)
    {
        public int Count { get; } = count;
        public WebSocketMessageType MessageType { get; } = messageType;
        public bool EndOfMessage { get; } = endOfMessage;
    }
}

namespace System.Security.Cryptography.X509Certificates
{
    /// <summary>
    /// Mono 6.8's System.Core lacks this .NET Framework 4.7.2 class, so LayoutCheck's self-signed
    /// certificate is built here: a version 3 certificate without extensions whose issuer is its
    /// subject, with a random serial, signed by the key with PKCS#1 v1.5. Mono cannot attach the
    /// private key to an X509Certificate2, so the result holds the public key only.
    /// </summary>
    internal sealed class CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
        {
            // sha256/384/512WithRSAEncryption are 1.2.840.113549.1.1.11 to .13, rsaEncryption is .1.
            byte last = padding != RSASignaturePadding.Pkcs1 ? throw new CryptographicException("Yalnızca PKCS#1 imzası desteklenir.")
                : hashAlgorithm == HashAlgorithmName.SHA256 ? (byte)11 : hashAlgorithm == HashAlgorithmName.SHA384 ? (byte)12 : hashAlgorithm == HashAlgorithmName.SHA512 ? (byte)13
                : throw new CryptographicException("Desteklenmeyen özet algoritması.");
            byte[] Oid(byte end) => [0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, end];
            var algorithm = Der(0x30, Oid(last), [0x05, 0x00]);
            var name = new X500DistinguishedName(subjectName).RawData;
            var publicKey = key.ExportParameters(false);
            var serial = new byte[8]; RandomNumberGenerator.Fill(serial);
            var tbs = Der(0x30, Der(0xA0, Integer([2])), Integer(serial), algorithm, name, Der(0x30, Time(notBefore), Time(notAfter)), name,
                Der(0x30, Der(0x30, Oid(1), [0x05, 0x00]), Der(0x03, [0], Der(0x30, Integer(publicKey.Modulus!), Integer(publicKey.Exponent!)))));
            return new X509Certificate2(Der(0x30, tbs, algorithm, Der(0x03, [0], key.SignData(tbs, hashAlgorithm, padding))));
        }

        static byte[] Der(byte tag, params byte[][] parts)
        {
            var length = parts.Sum(part => part.Length);
            byte[] size = length < 0x80 ? [(byte)length] : length < 0x100 ? [0x81, (byte)length] : [0x82, (byte)(length >> 8), (byte)length];
            return [tag, .. size, .. parts.SelectMany(part => part)];
        }

        /// <summary>A positive INTEGER: leading zeros dropped, one added back if the top bit is set.</summary>
        static byte[] Integer(byte[] value)
        {
            var digits = value.SkipWhile(b => b == 0).DefaultIfEmpty().ToArray();
            return Der(0x02, digits[0] >= 0x80 ? [0, .. digits] : digits);
        }

        /// <summary>RFC 5280 4.1.2.5: UTCTime through 2049, GeneralizedTime after.</summary>
        static byte[] Time(DateTimeOffset time)
        {
            var utc = time.UtcDateTime;
            return utc.Year < 2050 ? Der(0x17, Encoding.ASCII.GetBytes(utc.ToString("yyMMddHHmmss'Z'", CultureInfo.InvariantCulture)))
                : Der(0x18, Encoding.ASCII.GetBytes(utc.ToString("yyyyMMddHHmmss'Z'", CultureInfo.InvariantCulture)));
        }
    }
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    /// <summary>
    /// Lives in this namespace because ApplicationConfiguration, outside JaldaRio, calls it.
    /// </summary>
    internal static class HighDpiCompat
    {
        [DllImport("user32.dll", SetLastError = true)] static extern bool SetProcessDpiAwarenessContext(IntPtr context);
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
        extension(Application)
        {
            /// <summary>
            /// Maps the mode to DPI_AWARENESS_CONTEXT -1 (unaware) to -5 (GDI scaled). Windows
            /// before 10 1703 lacks the call and can only be made system aware. Off Windows no
            /// window is DPI-scaled, so there is nothing to set.
            /// </summary>
            public static bool SetHighDpiMode(HighDpiMode mode)
            {
                if (!OperatingSystem.IsWindows()) return false;
                try { return SetProcessDpiAwarenessContext(new IntPtr(-1 - (int)mode)); }
                catch (EntryPointNotFoundException) { return mode == HighDpiMode.SystemAware && SetProcessDPIAware(); }
            }
        }
    }
}

namespace JaldaRio
{
    internal static class Compat
    {
        [DllImport("kernel32.dll")] static extern ulong GetTickCount64();
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool CryptDuplicateHash(IntPtr hash, IntPtr reserved, int flags, out IntPtr copy);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool CryptGetHashParam(IntPtr hash, int parameter, byte[] data, ref int length, int flags);
        [DllImport("advapi32.dll")] static extern bool CryptDestroyHash(IntPtr hash);
        static readonly MethodInfo? RealLogicalToDevice = typeof(Control).GetMethod("LogicalToDeviceUnits", [typeof(int)]);
        static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;
        static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();

        extension(Environment)
        {
            /// <summary>
            /// Milliseconds since the system started, as RestartContinuation's boot time needs. Off
            /// Windows the Stopwatch reads the monotonic clock, which also starts at boot.
            /// </summary>
            public static long TickCount64 => OperatingSystem.IsWindows() ? (long)GetTickCount64() : (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);

            /// <summary>
            /// The program's own file. Off Windows Mono runs the program, so the process's main
            /// module is the mono binary and the entry assembly is the program's executable.
            /// </summary>
            public static string? ProcessPath => OperatingSystem.IsWindows() ? Process.GetCurrentProcess().MainModule?.FileName : System.Reflection.Assembly.GetEntryAssembly()?.Location;
        }

        extension(double)
        {
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }

        extension(Path)
        {
            /// <summary>
            /// True for "C:\x", "\\server\share" and "\\?\C:\x" on Windows and for "/x" elsewhere;
            /// "C:x", "\x" and relative paths are not fixed to one location.
            /// </summary>
            public static bool IsPathFullyQualified(string path)
            {
                if (Path.DirectorySeparatorChar == '/') return path.StartsWith('/');
                static bool Separator(char c) => c is '\\' or '/';
                return path.Length >= 2 && Separator(path[0]) ? Separator(path[1]) || path[1] == '?'
                    : path.Length >= 3 && path[1] == ':' && Separator(path[2]) && char.IsAsciiLetter(path[0]);
            }
        }

        extension(HttpClient)
        {
            public static IWebProxy DefaultProxy => WebRequest.DefaultWebProxy;
        }

        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        /// <summary>
        /// Wins over the framework and Polyfill overloads, which ignore TrimEntries. Entries are
        /// trimmed before empty ones are dropped, so "a\r\n\r\nb" split on '\n' gives "a", "b".
        /// </summary>
        public static string[] Split(this string text, char separator, StringSplitOptions options)
        {
            IEnumerable<string> parts = text.Split([separator]);
            if ((options & StringSplitOptions.TrimEntries) != 0) parts = parts.Select(part => part.Trim());
            if ((options & StringSplitOptions.RemoveEmptyEntries) != 0) parts = parts.Where(part => part.Length > 0);
            return parts.ToArray();
        }

        /// <summary>On .NET Framework a MatchCollection is only a non-generic IEnumerable.</summary>
        public static IEnumerable<T> Select<T>(this MatchCollection matches, Func<Match, T> selector) => matches.Cast<Match>().Select(selector);

        extension(IntPtr)
        {
            // .NET Framework's IntPtr is not numeric, so "pointer == 0" needs these.
            public static bool operator ==(IntPtr left, int right) => left == new IntPtr(right);
            public static bool operator !=(IntPtr left, int right) => left != new IntPtr(right);
        }

        extension(Control control)
        {
            /// <summary>
            /// Mono's Windows Forms has no DPI scaling of its own, so off .NET Framework the value
            /// is scaled by the screen's DPI the way .NET rounds it.
            /// </summary>
            public int LogicalToDeviceUnits(int value)
            {
                if (RealLogicalToDevice is { } real) return (int)real.Invoke(control, [value])!;
                using var screen = Graphics.FromHwnd(IntPtr.Zero);
                return (int)Math.Round(screen.DpiX / 96.0 * value);
            }
        }

        extension(TextBox box)
        {
            /// <summary>
            /// Neither .NET Framework's nor Mono's TextBox draws a hint, so a grey label inside the
            /// box shows it while the box is empty and unfocused; clicking it focuses the box.
            /// </summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var hint) ? hint.Text : "";
                set
                {
                    if (!Placeholders.TryGetValue(box, out var hint))
                    {
                        hint = new Label { AutoSize = true, Location = new Point(1, 1), ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam };
                        hint.Click += (_, _) => box.Focus();
                        void Update(object? sender, EventArgs e) => hint.Visible = box.TextLength == 0 && !box.Focused;
                        box.TextChanged += Update; box.GotFocus += Update; box.LostFocus += Update;
                        box.Controls.Add(hint); Placeholders.Add(box, hint);
                    }
                    hint.Text = value;
                }
            }
        }

        extension(ClientWebSocketOptions options)
        {
            /// <summary>
            /// .NET Framework's socket validates through HttpWebRequest and Mono's through an
            /// SslStream made without a callback, so both can only use the process-wide
            /// ServicePointManager callback, which Mono's default TLS settings must be told to
            /// consult.
            /// </summary>
            public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback
            {
                get => ServicePointManager.ServerCertificateValidationCallback;
                set
                {
                    if (Type.GetType("Mono.Security.Interface.MonoTlsSettings, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756") is { } settings)
                        settings.GetProperty("UseServicePointManagerCallback")!.SetValue(settings.GetProperty("DefaultSettings")!.GetValue(null), (bool?)true);
                    ServicePointManager.ServerCertificateValidationCallback = value;
                }
            }
        }

        extension(WebSocket socket)
        {
            public async ValueTask SendAsync(ReadOnlyMemory<byte> data, WebSocketMessageType type, bool endOfMessage, CancellationToken ct) =>
                await socket.SendAsync(MemoryMarshal.TryGetArray(data, out var segment) ? segment : new ArraySegment<byte>(data.ToArray()), type, endOfMessage, ct);

            public async ValueTask<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken ct)
            {
                if (MemoryMarshal.TryGetArray<byte>(buffer, out var segment))
                {
                    var direct = await socket.ReceiveAsync(segment, ct);
                    return new(direct.Count, direct.MessageType, direct.EndOfMessage);
                }
                var rented = ArrayPool<byte>.Shared.Rent(buffer.Length);
                try
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(rented, 0, buffer.Length), ct);
                    rented.AsSpan(0, result.Count).CopyTo(buffer.Span);
                    return new(result.Count, result.MessageType, result.EndOfMessage);
                }
                finally { ArrayPool<byte>.Shared.Return(rented); }
            }
        }

        extension<T>(ChannelReader<T> reader)
        {
            public async IAsyncEnumerable<T> ReadAllAsync([EnumeratorCancellation] CancellationToken ct = default)
            {
                while (await reader.WaitToReadAsync(ct))
                    while (reader.TryRead(out var item)) yield return item;
            }
        }

        extension(IncrementalHash hash)
        {
            /// <summary>
            /// The framework's IncrementalHash cannot copy its running state, so its inner hash
            /// object is copied: on Mono a managed state that is cloned field by field, on .NET
            /// Framework a CryptoAPI hash handle that CryptDuplicateHash copies. Finishing the copy
            /// leaves the original running.
            /// </summary>
            public byte[] GetCurrentHash()
            {
                var inner = (HashAlgorithm)typeof(IncrementalHash).GetField("_hash", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(hash)!;
                if (FindHashHandle(inner) is { } handle)
                {
                    if (!CryptDuplicateHash(handle.DangerousGetHandle(), IntPtr.Zero, 0, out var copy)) throw new CryptographicException(Marshal.GetLastWin32Error());
                    try
                    {
                        var value = new byte[inner.HashSize / 8]; var length = value.Length;
                        // HP_HASHVAL is 2.
                        if (!CryptGetHashParam(copy, 2, value, ref length, 0)) throw new CryptographicException(Marshal.GetLastWin32Error());
                        return value;
                    }
                    finally { CryptDestroyHash(copy); }
                }
                var running = (HashAlgorithm)CopyState(inner);
                running.TransformFinalBlock([], 0, 0);
                return running.Hash!;
            }
        }

        static IEnumerable<FieldInfo> StateFields(Type? type)
        {
            for (; type != null && type != typeof(object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) yield return field;
        }

        static SafeHandle? FindHashHandle(object state)
        {
            foreach (var field in StateFields(state.GetType()))
                switch (field.GetValue(state))
                {
                    case SafeHandle handle when handle.GetType().Name.Contains("Hash"): return handle;
                    case { } value when value is not SafeHandle && value.GetType().Namespace?.EndsWith("Cryptography") == true:
                        if (FindHashHandle(value) is { } inner) return inner;
                        break;
                }
            return null;
        }

        /// <summary>
        /// Copies arrays and the cryptography objects a hash keeps its state in; strings and
        /// other shared values are kept as they are.
        /// </summary>
        static object CopyState(object state)
        {
            if (state is Array array) return array.Clone();
            var copy = Clone.Invoke(state, null)!;
            foreach (var field in StateFields(state.GetType()))
                if (field.GetValue(state) is { } value && (value is Array || value.GetType().Namespace?.EndsWith("Cryptography") == true))
                    field.SetValue(copy, CopyState(value));
            return copy;
        }
    }

    /// <summary>
    /// RSA.Create() on .NET Framework and Mono gives RSACryptoServiceProvider, which verifies only
    /// PKCS#1 v1.5 signatures, while release manifests are signed with RSA-PSS. Inside JaldaRio this
    /// RSA takes the PEM public key and verifies PSS itself (RFC 8017, 9.1.2 and B.2.1), with the
    /// salt as long as the hash, as .NET's RSASignaturePadding.Pss does.
    /// </summary>
    internal sealed class RSA : System.Security.Cryptography.RSA
    {
        RSAParameters key;
        public static new RSA Create() => new();
        public override RSAParameters ExportParameters(bool includePrivateParameters) =>
            includePrivateParameters ? throw new CryptographicException("Özel anahtar yok.") : key;
        public override void ImportParameters(RSAParameters parameters) { key = parameters; KeySizeValue = parameters.Modulus!.Length * 8; }

        /// <summary>
        /// Reads "PUBLIC KEY" (SubjectPublicKeyInfo) or "RSA PUBLIC KEY" (PKCS#1) PEM text.
        /// </summary>
        public void ImportFromPem(string pem)
        {
            var match = Regex.Match(pem, "-----BEGIN (RSA PUBLIC KEY|PUBLIC KEY)-----([A-Za-z0-9+/=\\s]+)-----END \\1-----");
            if (!match.Success) throw new ArgumentException("Desteklenen bir anahtar biçimi bulunamadı.", nameof(pem));
            var der = Convert.FromBase64String(match.Groups[2].Value);
            var at = 0;
            if (match.Groups[1].Value == "PUBLIC KEY")
            {
                var info = Der(der, ref at, 0x30); at = 0;
                Der(info, ref at, 0x30);
                // The bit string's first byte counts unused bits and is 0 for a key.
                der = Der(info, ref at, 0x03)[1..]; at = 0;
            }
            var sequence = Der(der, ref at, 0x30); at = 0;
            var modulus = Der(sequence, ref at, 0x02); var exponent = Der(sequence, ref at, 0x02);
            ImportParameters(new RSAParameters { Modulus = Unsigned(modulus), Exponent = Unsigned(exponent) });
        }

        static byte[] Der(byte[] data, ref int at, byte tag)
        {
            if (data[at++] != tag) throw new CryptographicException("Anahtar biçimi geçersiz.");
            int length = data[at++];
            if (length > 0x80) for (int count = length & 0x7f, i = length = 0; i < count; i++) length = length << 8 | data[at++];
            var value = data.AsSpan(at, length).ToArray(); at += length;
            return value;
        }

        static byte[] Unsigned(byte[] integer) => integer.Length > 1 && integer[0] == 0 ? integer[1..] : integer;
        static BigInteger Number(byte[] bigEndian) => new(Enumerable.Reverse(bigEndian).Append((byte)0).ToArray());

        protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
        {
            using var hash = IncrementalHash.CreateHash(hashAlgorithm);
            hash.AppendData(data, offset, count);
            return hash.GetHashAndReset();
        }

        public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            if (padding != RSASignaturePadding.Pss) throw new CryptographicException("Yalnızca PSS imzası doğrulanır.");
            var modulus = Number(key.Modulus!);
            int bits = key.Modulus!.Length * 8;
            for (int top = key.Modulus[0]; top < 0x80; top <<= 1) bits--;
            int emBits = bits - 1, emLength = (emBits + 7) / 8, hashLength = hash.Length;
            if (signature.Length != key.Modulus!.Length || emLength < 2 * hashLength + 2) return false;
            byte[] message = BigInteger.ModPow(Number(signature), Number(key.Exponent!), modulus).ToByteArray();
            message = Enumerable.Reverse(message).SkipWhile(b => b == 0).ToArray();
            if (message.Length > emLength) return false;
            var encoded = new byte[emLength];
            message.CopyTo(encoded, emLength - message.Length);
            if (encoded[^1] != 0xBC) return false;
            var db = encoded[..(emLength - hashLength - 1)];
            var h = encoded[(emLength - hashLength - 1)..^1];
            byte topMask = (byte)(0xFF >> (8 * emLength - emBits));
            if ((db[0] & ~topMask) != 0) return false;
            // MGF1: hash of H followed by a four-byte big-endian counter, repeated to DB's length.
            using (var mgf = IncrementalHash.CreateHash(hashAlgorithm))
                for (int counter = 0, filled = 0; filled < db.Length; counter++)
                {
                    mgf.AppendData(h); mgf.AppendData([(byte)(counter >> 24), (byte)(counter >> 16), (byte)(counter >> 8), (byte)counter]);
                    foreach (var b in mgf.GetHashAndReset()) if (filled < db.Length) db[filled++] ^= b;
                }
            db[0] &= topMask;
            int separator = db.Length - hashLength - 1;
            if (db.Take(separator).Any(b => b != 0) || db[separator] != 1) return false;
            using var check = IncrementalHash.CreateHash(hashAlgorithm);
            check.AppendData(new byte[8]); check.AppendData(hash); check.AppendData(db, separator + 1, hashLength);
            return CryptographicOperations.FixedTimeEquals(check.GetHashAndReset(), h);
        }
    }

    /// <summary>
    /// A named mutex that other processes see. Mono off Windows keeps named mutexes inside one
    /// process, so there the holder also takes an exclusive lock on a file named after the mutex in
    /// the temporary folder; a second open of it, in this process or another, finds it locked. On
    /// Windows it is the system's named mutex alone.
    /// </summary>
    internal sealed class Mutex : IDisposable
    {
        readonly System.Threading.Mutex inner;
        int lockFile = -1;
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags, int mode);
        [DllImport("libc", SetLastError = true)] static extern int flock(int fd, int operation);
        [DllImport("libc")] static extern int close(int fd);

        public Mutex(bool initiallyOwned, string name, out bool createdNew)
        {
            inner = new System.Threading.Mutex(initiallyOwned, name, out createdNew);
            if (!createdNew || Environment.OSVersion.Platform == PlatformID.Win32NT) return;
            // O_RDWR | O_CREAT, and LOCK_EX | LOCK_NB so a held lock fails at once.
            lockFile = open(Path.Combine(Path.GetTempPath(), name.Replace('\\', '.') + ".lock"), 0x42, 0x180);
            if (lockFile >= 0 && flock(lockFile, 6) == 0) return;
            if (lockFile >= 0) close(lockFile);
            lockFile = -1;
            createdNew = false;
            if (initiallyOwned) inner.ReleaseMutex();
        }

        public void ReleaseMutex() => inner.ReleaseMutex();

        public void Dispose()
        {
            if (lockFile >= 0) close(lockFile);
            lockFile = -1;
            inner.Dispose();
        }
    }

    /// <summary>
    /// Mono's X11 driver destroys only windows that belong to controls: DestroyHandle on any other
    /// NativeWindow throws InvalidCastException before the window is touched. Off Windows this
    /// object therefore lets go of the handle first and the driver then destroys the window; on
    /// Windows it is the framework's own DestroyHandle.
    /// </summary>
    internal class NativeWindow : System.Windows.Forms.NativeWindow
    {
        public new void DestroyHandle()
        {
            var handle = Handle;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT || handle == IntPtr.Zero) { base.DestroyHandle(); return; }
            ReleaseHandle();
            typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI")!
                .GetMethod("DestroyWindow", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [handle]);
        }
    }

    /// <summary>
    /// Windows draws tool strips in its menu font, 9 pt by default; Mono's system fonts are fixed
    /// at 11 pt, which makes a row of tools a fifth wider than on Windows and pushes its last
    /// tools into the overflow menu. Off Windows a tool strip therefore starts at the Windows size.
    /// </summary>
    internal class ToolStrip : System.Windows.Forms.ToolStrip
    {
        public ToolStrip() { if (Environment.OSVersion.Platform != PlatformID.Win32NT) Font = new Font(Font.FontFamily, 9f); }
    }

    /// <summary>
    /// Windows copies what is put on the clipboard into its own store at once, so a caller may
    /// dispose an image right after SetImage. Mono keeps the object itself and converts it only when
    /// a program asks for it, so off Windows SetImage hands it a copy of its own. The other calls are
    /// the framework's.
    /// </summary>
    internal static class Clipboard
    {
        public static void SetImage(Image image) => System.Windows.Forms.Clipboard.SetImage(Environment.OSVersion.Platform == PlatformID.Win32NT ? image : new Bitmap(image));
        public static Image GetImage() => System.Windows.Forms.Clipboard.GetImage();
        public static IDataObject GetDataObject() => System.Windows.Forms.Clipboard.GetDataObject();
        public static void SetDataObject(object data, bool copy) => System.Windows.Forms.Clipboard.SetDataObject(data, copy);
        public static bool ContainsText() => System.Windows.Forms.Clipboard.ContainsText();
        public static string GetText() => System.Windows.Forms.Clipboard.GetText();
        public static void SetText(string text) => System.Windows.Forms.Clipboard.SetText(text);
        public static void Clear() => System.Windows.Forms.Clipboard.Clear();
    }
}

namespace XmlAnonymizer.Strategies;

/// <summary>
/// Generatore pseudorandom deterministico: a parità di seed produce
/// sempre la stessa sequenza e serve ad attuare la regola
/// "stesso valore -> stesso pseudonimo."
/// </summary>
public sealed class DeterministicRng
{
    /// <summary>
    /// The seed array is kept by reference, not copied, so changing its contents after construction
    /// changes every later block.
    /// </summary>
    private readonly byte[] _seed;
    private int _position;
    /// <summary>
    /// The counter goes into each hash input big-endian, so block n is SHA256(seed || n) and the
    /// whole stream depends only on the seed.
    /// </summary>
    private uint _counter;
    private byte[] _buffer = Array.Empty<byte>();

    public DeterministicRng(byte[] seed)
    {
        _seed = seed ?? throw new ArgumentNullException(nameof(seed));
        // Block 0 is filled here, so the first NextByte never reads an empty buffer.
        Refill();
    }

    private void Refill()
    {
        // Blocco = SHA256(seed || counter). Il contatore a 32 bit non
        // dovrebbe mai andare in wraparound: un documento generico non
        // supera qualche KB, contro i ~128 GiB ammessi per ogni seed.
        var input = new byte[_seed.Length + 4];
        Buffer.BlockCopy(_seed, 0, input, 0, _seed.Length);
        input[_seed.Length] = (byte)(_counter >> 24);
        input[_seed.Length + 1] = (byte)(_counter >> 16);
        input[_seed.Length + 2] = (byte)(_counter >> 8);
        input[_seed.Length + 3] = (byte)_counter;
        _counter++;

        _buffer = System.Security.Cryptography.SHA256.HashData(input);
        _position = 0;
    }

    public byte NextByte()
    {
        // Each SHA-256 block gives 32 bytes, so the 33rd read moves on to the next block.
        if (_position >= _buffer.Length)
        {
            Refill();
        }
        return _buffer[_position++];
    }

    private uint NextUInt32()
    {
        uint value = 0;
        for (int i = 0; i < 4; i++)
        {
            // Bytes are joined big-endian: the first byte drawn becomes the high byte.
            value = (value << 8) | NextByte();
        }
        return value;
    }

    /// <summary>
    /// Intero in [0, maxExclusive) senza bias, tramite rejection sampling.
    /// </summary>
    public int Next(int maxExclusive)
    {
        if (maxExclusive <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxExclusive));
        }

        uint max = (uint)maxExclusive;
        // The threshold equals 2^32 mod max, and dropping values below it leaves a count divisible
        // by max, so the modulo is uniform. For max = 10 the threshold is 6, and draws 0..5 are
        // drawn again.
        uint threshold = unchecked((uint)((0x1_0000_0000L - max) % max));
        uint value;
        do
        {
            value = NextUInt32();
        } while (value < threshold);

        return (int)(value % max);
    }

    /// <summary>Intero in [minInclusive, maxExclusive).</summary>
    public int Next(int minInclusive, int maxExclusive)
        => minInclusive + Next(maxExclusive - minInclusive);

    /// <summary>
    /// Each call uses at least four bytes, so adding or removing a draw shifts every later value
    /// for the same seed.
    /// </summary>
    public T Pick<T>(IReadOnlyList<T> items)
    {
        if (items.Count == 0)
        {
            throw new ArgumentException("Lista vuota.", nameof(items));
        }
        return items[Next(items.Count)];
    }

    /// <summary>
    /// Uses only the low bit of a single byte.
    /// </summary>
    public bool NextBool() => (NextByte() & 1) == 1;

    /// <summary>Cifre decimali casuali (con possibili zeri iniziali).</summary>
    public string Digits(int count)
    {
        var chars = new char[count];
        for (int i = 0; i < count; i++)
        {
            chars[i] = (char)('0' + Next(10));
        }
        return new string(chars);
    }

    public string Letters(int count)
    {
        var chars = new char[count];
        for (int i = 0; i < count; i++)
        {
            chars[i] = (char)('A' + Next(26));
        }
        return new string(chars);
    }

    public string Alphanumeric(int count)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        var chars = new char[count];
        for (int i = 0; i < count; i++)
        {
            chars[i] = alphabet[Next(alphabet.Length)];
        }
        return new string(chars);
    }
}

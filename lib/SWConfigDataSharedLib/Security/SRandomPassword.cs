using System;
using System.Security.Cryptography;
using System.Threading;

namespace SWConfigDataSharedLib.Security
{
    /// <summary>Random passwords, PINs and tokens from a cryptographic random source.</summary>
    public static class SRandomPassword
    {
        private const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        private const string Lower = "abcdefghijkmnopqrstuvwxyz";
        private const string Digits = "0123456789";
        private const string Special = "!#$%&*+-=?@_";
        private const string AlphaNumeric = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>A password of the given length with upper and lower case letters, digits and special characters.</summary>
        public static string Generate(int length) => Build(length, Upper, Lower, Digits, Special);

        /// <summary>A password of the given length with upper and lower case letters and digits.</summary>
        public static string GenerateWithoutSpecialCharacters(int length) => Build(length, Upper, Lower, Digits);

        public static string RandomNumericString(int length) => Build(length, Digits);

        public static string RandomAlphaNumericString(int length) => Build(length, AlphaNumeric);

        /// <summary>Picks from all sets, with at least one character of each set where the length allows.</summary>
        private static string Build(int length, params string[] sets)
        {
            if (length <= 0)
                return string.Empty;
            string all = string.Concat(sets);
            var result = new char[length];
            using (var rng = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < length; i++)
                {
                    string set = i < sets.Length ? sets[i] : all;
                    result[i] = set[Next(rng, set.Length)];
                }
                for (int i = length - 1; i > 0; i--)
                {
                    int j = Next(rng, i + 1);
                    char c = result[i];
                    result[i] = result[j];
                    result[j] = c;
                }
            }
            return new string(result);
        }

        private static int Next(RandomNumberGenerator rng, int maxExclusive)
        {
            var bytes = new byte[4];
            uint limit = uint.MaxValue - uint.MaxValue % (uint)maxExclusive;
            uint value;
            do
            {
                rng.GetBytes(bytes);
                value = BitConverter.ToUInt32(bytes, 0);
            }
            while (value >= limit);
            return (int)(value % (uint)maxExclusive);
        }
    }

    /// <summary>A <see cref="Random"/> per thread, seeded from a cryptographic source, so parallel callers get independent sequences.</summary>
    public static class SRandom
    {
        private static readonly ThreadLocal<Random> random = new ThreadLocal<Random>(() =>
        {
            var seed = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(seed);
            return new Random(BitConverter.ToInt32(seed, 0));
        });

        public static Random GetRandom() => random.Value;
    }
}

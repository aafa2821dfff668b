using SWConfigDataSharedLib.Exceptions;

namespace SWConfigDataSharedLib.Globalization
{
    /// <summary>
    /// Gives the text of a resource key. No texts ship with the product here, so the key name itself
    /// is the text, followed by the arguments.
    /// </summary>
    public static class SResourceManager
    {
        public static string Localize(string key, params object[] args)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;
            return args == null || args.Length == 0 ? key : key + ": " + string.Join(", ", args);
        }

        public static string Localize(SStringResources key, params object[] args) => Localize(key.ToString(), args);

        public static string Localize(SMessageResources key, params object[] args) => Localize(key.ToString(), args);
    }
}

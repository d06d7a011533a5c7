using System;

namespace TalmeNex.Pelnerel.Core
{
    public static class PelnerelLanguage
    {
        private static readonly string[] Supported = { "en", "de", "pl", "es", "it" };

        /// <summary>Turns any language code ("DE", "pl-PL", null) into one of the five supported; anything else is "en".</summary>
        public static string Resolve(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return "en";
            string primary = code.Trim().Split('-', '_')[0].ToLowerInvariant();
            return Array.IndexOf(Supported, primary) >= 0 ? primary : "en";
        }
    }
}

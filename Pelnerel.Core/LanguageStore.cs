namespace TalmeNex.Pelnerel.Core
{
    /// <summary>The user's chosen panel language.</summary>
    public static class LanguageStore
    {
        private const string FileName = "language.txt";

        public static void Save(string code)
        {
            UserData.Write(FileName, code ?? "");
        }

        /// <summary>The saved code, or null while nothing is saved.</summary>
        public static string Load()
        {
            string code = UserData.Read(FileName);
            return string.IsNullOrWhiteSpace(code) ? null : code.Trim();
        }
    }
}

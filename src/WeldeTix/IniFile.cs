/*
 * Keeps an INI file's contents in memory. The constructor creates the file with a bare "[option]"
 * section if it is missing, then parses it once. Each write changes the in-memory data and
 * rewrites the whole file. Reads use only the cached data, so edits made to the file afterward are
 * not seen.
 */
using System.IO;
using IniParser;
using IniParser.Model;

namespace WeldeTix
{
    public class IniFile
    {
        public string path;
        private FileIniDataParser? parser = null;
        private IniData? data = null;
        public IniFile(string INIPath)
        {
            path = INIPath;
            if (!File.Exists(INIPath))
            {
                using (StreamWriter streamWriter = File.CreateText(INIPath))
                {
                    streamWriter.Write("[option]\n");
                    streamWriter.Close();
                }
            }
            parser = new FileIniDataParser();
            data = parser.ReadFile(INIPath);
        }
        public void IniWriteValue
            (string Section, string Key, string Value)
        {
            data![Section][Key] = Value;
            parser?.WriteFile(path, data, null);
        }
        public string IniReadValue(string Section, string Key)
        {
            string result = data?[Section]?[Key];
            // A missing section or key reads as an empty string, never null.
            if (result == null) result = "";
            return result;
        }
    }
}

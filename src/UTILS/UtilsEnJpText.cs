/*
 * Stores an English and a Japanese string and returns one of them. Text follows the active
 * language setting, and GetText uses the language passed in. ValueToEnJpText attaches such a pair
 * to a value.
 */
using ElnoNex;

namespace UTILS
{
    public struct EnJpText
    {
        public string EN { get; }
        public string JP { get; }

        public EnJpText(string en, string jp)
        {
            EN = en;
            JP = jp;
        }

        public EnJpText(string str)
        {
            // The two texts come in one string, separated by the '\x1E' character; any parts after
            // the second are ignored.
            string[] s = str?.Split('\x1E');            
            if (s == null)
            {
                EN = JP = null;
                return;
            }

            EN = s.Length >= 1 ? s[0] : null;
            // If there is only one part, the Japanese text falls back to the English one.
            JP = s.Length >= 2 ? s[1] : EN;
        }
        public string Text => SettingManager.ActiveLanguage_ == Language.Japanese ? JP : EN;

        public string GetText(Language lang)
        {
            if (lang == Language.Japanese)
                return JP;
            else
                return EN;
        }

    }
    /// <summary>
    /// Unlike EnJpText, this has no fallback, so a null JP stays null.
    /// </summary>
    public struct ValueToEnJpText<T>
    {
        public T Value { get; private set; }
        public string EN { get; private set; }
        public string JP { get; private set; }

        public string Text => SettingManager.ActiveLanguage_ == Language.Japanese ? JP : EN;

        public string GetText(Language lang)
        {
            if (lang == Language.Japanese)
                return JP;
            else
                return EN;
        }        

        public ValueToEnJpText(T val, string en, string jp)
        {
            Value = val;
            EN = en;
            JP = jp;
        }

    }

}

/*
 * Chooses between a Chinese and an English string. A set override wins; otherwise the game's
 * localization flag decides, with Chinese as the fallback if reading that flag throws.
 */
using System;

namespace ControlPanelPlus
{
    public static class Lang
    {
        public static bool? LanguageOverride;

        public static bool Chinese
        {
            get
            {
                if (LanguageOverride.HasValue)
                {
                    return LanguageOverride.Value;
                }
                try
                {
                    return Localization.isZHCN;
                }
                catch (Exception)
                {
                    return true;
                }
            }
        }

        public static string T(string zh, string en)
        {
            return Chinese ? zh : en;
        }
    }
}

using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SelviDor
{
    public static class printing
    {
        /// <summary>
        /// A következő kör sorszáma a körindító konyhai nyomtatáshoz.
        /// </summary>
        public static int minkor;

        public static string Base64EncodeUTF8(string szoveg)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(szoveg));
        }

        public static string Base64DecodeUTF8(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        public static string CreateMD5(string szoveg)
        {
            using (MD5 md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(szoveg)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Adatbázis szöveg -> megjelenített szöveg: a Latin-1 adatbázis õ û Õ Û betűi ő ű Ő Ű lesznek.
        /// </summary>
        public static string ekezetconvert(string szoveg)
        {
            return szoveg.Replace('õ', 'ő').Replace('û', 'ű').Replace('Õ', 'Ő').Replace('Û', 'Ű');
        }

        /// <summary>
        /// Az ekezetconvert pontos fordítottja, írás előtt.
        /// </summary>
        public static string ekezetconvert_vissza(string szoveg)
        {
            return szoveg.Replace('ő', 'õ').Replace('ű', 'û').Replace('Ő', 'Õ').Replace('Ű', 'Û');
        }

        /// <summary>
        /// Ékezetek nélküli szöveg a pénztárgépnek.
        /// </summary>
        public static string ekezettorles(string szoveg)
        {
            return new string(szoveg.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
        }

        public static string konyhanyomtato(long asztalrendelesid, string rendelesidk, bool storno, bool korinditas, string asztalnev, bool ujranyomtat, long userid, long gepid, long asztalid, long helyszinid, kioskvisszatype visszatype, int elso)
        {
            return "";
        }
    }
}

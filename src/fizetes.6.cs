/*
 * Wraps text into lines no longer than a given character count, and strips fixed control-character
 * sequences from a string. darabolas packs space-separated words greedily into lines. When a word
 * is longer than a line, it fills the free space on the current line with the start of the word
 * and passes the rest to szodarabolas, which slices it into width-sized chunks. Both wrapping
 * methods build one newline-joined string and split it at the end, so a newline already inside the
 * input also starts a new line.
 */
using System;
using System.Collections.Generic;

namespace SelviDor
{
    public partial class fizetes
    {
        /// <summary>
        /// Example with width 4 on "ab cdefghij k": "ab" fits, and "cdefghij" is too long, so "c"
        /// completes "ab c". "defg" becomes a full line and "hij" stays open. "k" does not fit
        /// beside it, so the result is ab c, defg, hij, k. Empty input returns one empty line.
        /// </summary>
        public string[] darabolas(string str, int karakterszam)
        {
            string[] szavak = str.Split(' ');
            string sortmp = "";
            string tmp = "";
            string[] kivar;

            for (int k = 0; k < szavak.Length; k++)
            {
                // The +1 counts a separator even when the line is empty, so a word exactly as wide
                // as the line is not taken here. It falls through to the last branch, where it
                // opens a new line.
                if(sortmp.Length + 1 + szavak[k].Length <= karakterszam)
                {//szóhozzáadás
                    sortmp += (sortmp.Length == 0 ? "" : " ") + szavak[k];
                }
                else if (szavak[k].Length > karakterszam)//Ha a szvaka hossza nagyobb mint a sor karaktere
                {
                    // Splitting a word onto the current line needs room for the space plus at
                    // least one character. Otherwise the open line is closed as it is and the
                    // whole word starts fresh.
                    if (sortmp.Length + 1 < karakterszam)
                    {
                        if (sortmp.Length > 0)
                        {
                            sortmp += " ";
                        }

                        int slen = sortmp.Length;//feltöltjük a sort
                        sortmp += szavak[k].Substring(0, karakterszam - slen);//hozzáadunk az első sorhoz
                        if (tmp != "")
                        {
                            tmp += "\n";
                        }
                        tmp += sortmp;
                        szavak[k] = szavak[k].Remove(0, karakterszam - slen);//Eltávolítjuk
                    }
                    else//ha nincs elég hely sorba raknánk
                    {
                        if (tmp != "")
                        {
                            tmp += "\n";
                        }
                        tmp += sortmp;
                        sortmp = "";
                    }

                    // Every chunk but the last is a full line, and the last stays open so
                    // following words can join it. If the remaining length of the word is a
                    // multiple of the width, the last chunk is empty.
                    string[] szarr = szodarabolas(szavak[k], karakterszam);
                    for (int s = 0; s < szarr.Length - 1; s++)
                    {
                        if (tmp != "")
                        {
                            tmp += "\n";
                        }
                        tmp += szarr[s];
                    }
                    sortmp = szarr[szarr.Length - 1];
                }
                else //ha nem fér bele és a szó ráad a sor hosszára
                {
                    // An empty open line, left by a long word cut to the exact width, adds no line.
                    if (tmp != "" && sortmp != "")
                    {
                        tmp += "\n";
                    }
                    tmp += sortmp;

                    sortmp = szavak[k];

                }


            }
            // Flushes the open line; an empty one adds nothing.
            if (sortmp.Length > 0)
            {
                if (tmp != "")
                {
                    tmp += "\n";
                }
                tmp += sortmp;
            }
            kivar = tmp.Split('\n');
            return kivar;
        }


        /// <summary>
        /// Cuts a word into chunks of karakterszam characters. When the length divides evenly, the
        /// trailing newline yields a final empty element.
        /// </summary>
        public string[] szodarabolas(string szo, int karakterszam)
        {
            int c = 0;
            string kiv = "";
            string[] kivar;
            for (int k = 0; k < szo.Length; k++)//Végigmegyünk a karkateren 
            {
                kiv += szo[k].ToString();
                c++;
                if(c == karakterszam)//Ha elértük a sor hosszát betörjük
                {
                    kiv += "\n";
                    c = 0;
                }
            }

            kivar = kiv.Split('\n');
            return kivar;
        }


        /// <summary>
        /// Removes several fixed control-character sequences from str with plain Replace calls and
        /// keeps the text around them. If str is null, the exception is logged through hiba and
        /// null is returned.
        /// </summary>
        public string szamlavisszavezerlotorles(string str)
        {
            string cpf = Convert.ToChar(27).ToString() + Convert.ToChar(116).ToString() + Convert.ToChar(18).ToString(); //26.o
            string cpf3 = Convert.ToChar(28).ToString() + Convert.ToChar(112).ToString() + Convert.ToChar(1).ToString() + Convert.ToChar(0).ToString(); //26.o
            string cpf4 = Convert.ToChar(27).ToString() + Convert.ToChar(33).ToString() + Convert.ToChar(8).ToString(); //27.o
            string cpf5 = Convert.ToChar(27).ToString() + Convert.ToChar(33).ToString() + Convert.ToChar(64).ToString(); //27.o
            string cpf6 = Convert.ToChar(27).ToString() + Convert.ToChar(33).ToString() + Convert.ToChar(0).ToString(); //27.o
            string cpf2 = Convert.ToChar(27).ToString() + Convert.ToChar(64).ToString() + Convert.ToChar(27).ToString() + Convert.ToChar(116).ToString() + Convert.ToChar(2).ToString();
            string cpf7 = Convert.ToChar(27).ToString() + Convert.ToChar(97).ToString() + Convert.ToChar(0).ToString(); //28.o
            string cpf8 = Convert.ToChar(27).ToString() + Convert.ToChar(97).ToString() + Convert.ToChar(1).ToString(); //28.o
            string cpf9 = Convert.ToChar(27).ToString() + Convert.ToChar(97).ToString() + Convert.ToChar(2).ToString(); //28.o
            
            string cpf10 = Convert.ToChar(29).ToString() + Convert.ToChar(86).ToString() + Convert.ToChar(1).ToString(); //29.o
            string cpf11 = Convert.ToChar(29).ToString() + Convert.ToChar(33).ToString() + Convert.ToChar(0).ToString(); //29.o
            string cpf12 = Convert.ToChar(29).ToString() + Convert.ToChar(33).ToString() + Convert.ToChar(17).ToString(); //29.o
            string cpf13 = Convert.ToChar(29).ToString() + Convert.ToChar(107).ToString() + Convert.ToChar(2).ToString(); //29.o
            try {
                str = str.Replace(cpf, "").Replace(cpf3, "").Replace(cpf4, "");
                str = str.Replace(cpf6, "").Replace(cpf2, "");
                str = str.Replace(cpf10, "").Replace(cpf13, "");
            } catch(Exception ex) {
                Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1L);
            }
            return str;
        }

    }
}

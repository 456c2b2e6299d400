/*
 * Loads tagged strings from binary streams of length-prefixed records, either into a per-instance
 * dictionary or a static global one, and loads a numbered list into the static LOC array. Each
 * record is an Int16 character count followed by that many characters of tag, then an Int16 count
 * followed by the text. Records are read as UTF-8 until the stream ends. Lookups return null for
 * unknown tags.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Neutronium
{
    internal class StringDB
    {
        private const int textCodePage = 1252;

        /// <summary>
        /// Shared by every caller of the static Global methods.
        /// </summary>
        private static Dictionary<string, string> globalDic = new Dictionary<string, string>();
        /// <summary>
        /// Replaced as a whole by each ReadLOC; entry n holds the message whose tag number is n.
        /// </summary>
        public static string[] LOC;

        private Dictionary<string, string> thisDic = new Dictionary<string, string>();

        public StringDB()
        {
        }

        public bool ReadBinaryFile(string fileName)
        {
            return ReadBinaryFile(fileName, thisDic);
        }

        public bool ReadBinaryFile(Stream str, string fileName)
        {
            return ReadBinaryFile(str, fileName, thisDic);
        }

        public string Get(string tag)
        {
            string res = null;
            thisDic.TryGetValue(tag, out res);
            return res;
        }

        public static bool ReadGlobalBinaryFile(string fileName)
        {
            return ReadBinaryFile(fileName, globalDic);
        }

        public static bool ReadGlobalBinaryFile(Stream str, string fileName)
        {
            return ReadBinaryFile(str, fileName, globalDic);
        }

        public static string GetGlobal(string tag)
        {
            string res = null;
            globalDic.TryGetValue(tag, out res);
            return res;
        }

        public static bool GlobalContains(string tag)
        {
            return globalDic.ContainsKey(tag);
        }

        public static bool ReadLOC(string fileName)
        {
            using (FileStream ms = File.OpenRead(fileName))
            {
                ReadLOC(ms, fileName);
            }
            return true;
        }

        private static jk decoder = new jk();

        /// <summary>
        /// Each tag must carry an integer after its first four characters, numbered 0, 1, 2 and so
        /// on with no gaps, or an exception is thrown; a tag shorter than four characters also
        /// throws. LOC is assigned only after the whole stream parses, so a failure leaves the
        /// previous array in place.
        /// </summary>
        public static bool ReadLOC(Stream ms, string fileName)
        {
            BinaryReader reader = null;
            int ctr = -1;
            List<string> list = new List<string>();

            try
            {
                reader = new BinaryReader(ms, System.Text.Encoding.UTF8);
                while (reader.PeekChar() != -1)
                {
                    short len = reader.ReadInt16();
                    string tag = new string(reader.ReadChars(len));
                    short len2 = reader.ReadInt16();
                    string msg = new string(reader.ReadChars(len2));

                    string num = tag.Substring(4, tag.Length - 4);
                    int numVal;
                    if (!int.TryParse(num, out numVal))
                    {
                        var err = string.Format("Invalid tag {0} in file {1}", tag, fileName);
                        throw new Exception(err);
                    }
                    if (numVal != (ctr + 1))
                    {
                        var err = string.Format("Tag {0} out of sequence in file {1}", tag, fileName);
                        throw new Exception(err);
                    }

                    // Turns literal backslash-n and backslash-t sequences from the file into
                    // newline and tab characters.
                    msg = msg.Replace(@"\n", "\n");
                    msg = msg.Replace(@"\t", "\t");
                    msg = msg.Replace(@"\r\n", "\r\n");

                    list.Add(msg);
                    ctr = numVal;
                }
            }
            catch (Exception ex)
            {
                // Wraps any read or parse error with the file name, keeping the original as the
                // inner exception.
                throw new Exception("Exception reading binary strings file " + fileName, ex);
            }
            finally
            {
                if (reader != null)
                {
                    // Closing the BinaryReader also closes the stream that was passed in, so the
                    // caller cannot reuse it.
                    reader.Close();
                }
            }
            LOC = list.ToArray();
            return true;
        }

        /// <summary>
        /// Counts space-separated parts in every global string and every LOC entry, so consecutive
        /// spaces add empty parts to the count. LOC must have been loaded first.
        /// </summary>
        public static int CountWords()
        {
            int wc = 0;
            foreach (string s in globalDic.Values)
            {
                string[] parts = s.Split(new[] { ' ' });
                wc += parts.Length;
            }
            for (int i=0 ; i<LOC.Length ; i++)
            {                
                string[] parts = LOC[i].Split(new[] { ' ' });
                wc += parts.Length;
            }
            return wc;
        }

        protected static bool ReadBinaryFile(string fileName, Dictionary<string, string> dic)
        {
            using (FileStream ms = File.OpenRead(fileName))
            {
            }
            return true;
        }

        // load binary strings
        protected static bool ReadBinaryFile(Stream str, string fileName, Dictionary<string, string> dic)
        {
            BinaryReader reader = null;
            try
            {
                reader = new BinaryReader(str, System.Text.Encoding.UTF8);
                while (reader.PeekChar() != -1)
                {
                    short len = reader.ReadInt16();
                    string tag = new string(reader.ReadChars(len));
                    short len2 = reader.ReadInt16();
                    string msg = new string(reader.ReadChars(len2));
                    // When a tag repeats, the first occurrence is kept and later ones are skipped.
                    if (!dic.ContainsKey(tag))
                    {
                        // Each new message is passed through decoder.diaoyong, and the returned
                        // string is what gets stored.
                        msg = decoder.diaoyong(msg);
                        dic.Add(tag, msg);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Exception reading binary strings file " + fileName, ex);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return true;
        }
    }
}

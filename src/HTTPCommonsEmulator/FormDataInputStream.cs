/*
 * Reads a multipart form-data body line by line, one part per GetNextFormData call. The first call
 * takes the first non-empty line as the boundary. Each part then gives a disposition line for name
 * and filename, header lines up to an empty line, and body lines up to the next line that contains
 * the boundary. The body lines are kept in formLines, and ReadLine returns them one at a time
 * until the next GetNextFormData call replaces them. getContentValue is the static parser that
 * takes name=value parameters out of a header line.
 */
namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;

    public class FormDataInputStream
    {
        private string contentType;
        private IEnumerator<string> formLinesIter;
        private List<string> formLines;
        private string filename;
        private string name;
        private StreamReader reader;
        private string responseBoundary;
        private Stream stream;
        private string value;

        public FormDataInputStream(Stream stream, string contentType)
        {
            this.stream = stream;
            this.contentType = contentType;
            this.reader = new StreamReader(stream);
            this.formLines = new List<string>();
            // The list is empty at first, so ReadLine returns null before the first
            // GetNextFormData call.
            this.formLinesIter = this.formLines.GetEnumerator();
        }

        public bool GetNextFormData()
        {
            this.PrintInfoLine("*************** GetNextFormData start ***************");
            // The previous part's lines are dropped, so ReadLine must finish with a part before
            // the next part is read.
            this.formLines.Clear();
            try
            {
                string str;
                // The whole boundary line, including its leading "--", is kept. Because later
                // matching uses IndexOf, the closing "--boundary--" line also ends a part.
                if (this.responseBoundary == null)
                {
                    while ((((str = this.reader.ReadLine()) != null) && (str == "")))
                    {
                        this.PrintInfoLine(str);
                    }
                    if (str == null)
                    {
                        // The stream held only empty lines or nothing, so there is no part.
                        return false;
                    }
                    this.PrintInfoLine(str);
                    this.responseBoundary = str;
                }
                if ((str = this.reader.ReadLine()) == null)
                {
                    // After the closing boundary has been consumed, the next call reaches the end
                    // of the stream here and returns false, which ends the caller's loop.
                    return false;
                }
                this.PrintInfoLine(str);
                this.filename = getContentValue("filename", str);
                this.name = getContentValue("name", str);
                // A line with neither filename nor name is taken as malformed, and that line is
                // the exception message.
                if ((this.filename == null) && (this.name == null))
                {
                    throw new InvalidDataException(str);
                }
                // Skips the part's remaining header lines up to the empty line before the body.
                while ((((str = this.reader.ReadLine()) != null) && (str != "")))
                {
                    this.PrintInfoLine(str);
                }
                if (str != null)
                {
                    this.PrintInfoLine(str);
                }
                // ReadLine drops line terminators, so each stored body line has no CR/LF. The
                // boundary line itself is read and discarded.
                while ((((str = this.reader.ReadLine()) != null) && (str.IndexOf(this.responseBoundary) < 0)))
                {
                    this.PrintInfoLine(str);
                    this.formLines.Add(str);
                }
                if (str != null)
                {
                    this.PrintInfoLine(str);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
                Console.WriteLine(exception.StackTrace);
                throw exception;
            }
            finally
            {
                // The finally block recreates the enumerator over the new lines, even after an
                // exception, so ReadLine always walks the current formLines.
                this.formLinesIter = this.formLines.GetEnumerator();
                this.formLinesIter.Reset();
                this.PrintInfoLine("*************** GetNextFormData end ***************");
            }
            return true;
        }

        /// <summary>
        /// filename takes priority, so a part with both values is named by its filename.
        /// </summary>
        public string GetContentName()
        {
            if (this.filename != null)
            {
                return this.filename;
            }
            return this.name;
        }

        private void PrintInfoLine(string line)
        {
            if (FSCConstants.Logger.IsInfoEnabled)
            {
                FSCConstants.Logger.Info(line);
            }
        }

        public string ReadLine()
        {
            if (!this.formLinesIter.MoveNext())
            {
                return null;
            }
            return this.formLinesIter.Current;
        }

        /// <summary>
        /// Matches the key without regard to case in a lowercased copy, then takes the value from
        /// the original string. The forms are tried in this order: "; key=", ", key=", ";key=",
        /// ",key=", "key: ", "key:". The preceding ';' or ',' keeps "name" from matching inside
        /// "filename=". For example, getContentValue("name", "form-data; name=\"up\";
        /// filename=\"a.txt\"") returns "up".
        /// </summary>
        public static string getContentValue(string valueName, string targetStr)
        {
            string result = null;
            int skip = 2;
            try
            {
                string equalsKey = valueName.ToLower() + "=";
                string colonKey = valueName.ToLower() + ":";
                string lowerTarget = targetStr.ToLower();

                int index = lowerTarget.IndexOf("; " + equalsKey);

                if (index > -1)
                {
                    // Moves from the separator to the space, so the skip of name length + 2 below
                    // lands just past '='.
                    index++;
                }
                
                if (index == -1)
                {
                    index = lowerTarget.IndexOf(", " + equalsKey);
                    if (index > -1)
                    {
                        index++;
                    }
                }
                if (index == -1)
                {
                    index = lowerTarget.IndexOf(";" + equalsKey);
                }
                if (index == -1)
                {
                    index = lowerTarget.IndexOf("," + equalsKey);
                }
                if (index == -1)
                {
                    index = lowerTarget.IndexOf(colonKey + " ");
                    if (index == -1)
                    {
                        index = lowerTarget.IndexOf(colonKey);
                        skip = 1; // no space follows the colon
                    }
                }
                if (index > -1)
                {
                    int end = -1;
                    // Skips the name plus one separator character, plus the single space after it
                    // where there is one. For name="x" this is 4 + 2 characters from the '; ' position.
                    index += valueName.Length + skip;
                    // A quoted value runs to the next quote. A missing closing quote makes end -1,
                    // Substring throws, and the catch returns null.
                    if (targetStr[index].Equals('"'))
                    {
                        index++;
                        end = targetStr.IndexOf("\"", index);
                    }
                    else
                    {
                        // An unquoted value ends at the first later ';'. Only when there is none
                        // does a ',' end it, so "x=a,b;c" gives "a,b".
                        end = targetStr.IndexOf(";", index + 1);
                        if (end == -1)
                        {
                            end = targetStr.IndexOf(",", index + 1);
                        }
                        if (end == -1)
                        {
                            // paramter is last thing on string
                            end = targetStr.Length;
                        }
                    }
                    // Any exception here, such as a key at the very end of the string, is
                    // swallowed and null is returned.
                    result = targetStr.Substring(index, end - index);
                }
            }
            catch
            {
            }
            return result;
        }
    }
}

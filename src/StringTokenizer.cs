/*
 * Splits a string once, at construction, into tokens and hands them out one at a time through an
 * enumerator kept one step ahead, so that hasMoreTokens tells whether another token is waiting.
 */
using System;
using System.Collections.Generic;

namespace com.garsato.fms.servercache.proxy
{
    public class StringTokenizer
    {
        String               initialinput;
        String[]             mtokens;
        System.Collections.IEnumerator mEnum;
        Boolean              hasMoreTokens;

        public StringTokenizer(String str, String delim)
        {
            // A null input leaves every field unset: HasMoreTokens is false, nextToken returns
            // null and CountTokens returns 0.
            if (str == null)
                return;

            if (delim != null)
            {
                char[] delimiter = delim.ToCharArray();
                // Each character of delim acts as a separator and empty tokens are dropped, so
                // "a,,b" split on "," gives two tokens.
                mtokens = str.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                initialinput = str;
                mEnum = mtokens.GetEnumerator();
                if (mEnum != null)
                {
                    hasMoreTokens = mEnum.MoveNext();
                }
            }
            else
            {
                // With no delimiter the split is on white space and empty entries are kept, so "a
                // b" gives three tokens, the middle one empty.
                mtokens = str.Split((char[])null);
                initialinput = str;
                mEnum = mtokens.GetEnumerator();
                if (mEnum != null)
                {
                    hasMoreTokens = mEnum.MoveNext();
                }
            }
        }

        public Boolean HasMoreTokens
        {
            get { return hasMoreTokens; }
        }
        public String nextToken()
        {
            String cur;
            if (mEnum != null)
            {
                // Current is the token that the last MoveNext reached; moving on refreshes
                // hasMoreTokens for the next call.
                cur = mEnum.Current as String;
                hasMoreTokens = mEnum.MoveNext();
                return cur;
            }
            return null;
        }
        public Boolean HasMoreElements()
        {
            return hasMoreTokens;
        }
        public Object NextElement()
        {
            return nextToken();
        }
        /// <summary>
        /// Counts every token from the split, not only those still to be read.
        /// </summary>
        public Int32 CountTokens()
        {
            Int32 tokenCount = 0;
            if (mtokens != null)
            {
                tokenCount = mtokens.Length;
            }
            return tokenCount;
        }
    }
}

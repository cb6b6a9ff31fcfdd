using System;
using System.IO;
using System.Text;
using System.Threading;

namespace com.garsato.fms.servercache.proxy
{
    // stream to convert input stream so that it has certain line terminator and character encoding
    // in UTF-8 is optimized for the case where destLineTerm is the same in srcEncoding and destEncoding
    // Text encoding namings/synonyms such as ISO-8859-1,8859_1,l1,latin1 are not supported -- refer to IANA
    // assigned names such as ISO-8859-1 when passing encoding values to this class

    public class FMSEncodingStream : Stream
    {
        /// <summary>
        /// This may be null. In that case Flush still counts destBytes but writes nothing, so the
        /// stream can be used to measure output size alone.
        /// </summary>
        private Stream outStream = null;
        private MemoryStream buffer = new MemoryStream();

        /// <summary>
        /// The default terminator is CRLF whenever the caller passes null for the line terminator.
        /// </summary>
        private String destLineTerm = CRLF_STR;
        private String srcEncoding = "";
        private String destEncoding = "";

        private long destBytes = 0;
        private long srcBytes = 0;

        public static readonly byte LF = 0x0A;
        public static readonly String LF_STR = "\n";

        public static readonly byte CR = 0x0D;
        public static readonly String CR_STR = "\r";

        public static readonly String CRLF_STR = CR_STR + LF_STR;

        public static int DEFAULT_BUFFER_SIZE = 16384;
        private byte[] destLineTermBytes = null;
        /// <summary>
        /// This carries across Write calls, so a CR at the end of one buffer and an LF at the start
        /// of the next are still treated as one CRLF pair.
        /// </summary>
        private bool lastByteWasCR = false;
        /// <summary>
        /// A CR that ends a Write is held back, not copied out with the tail. The next Write turns
        /// it into destLineTermBytes when it begins with LF and writes it first otherwise; Flush
        /// writes it when the data ends there.
        /// </summary>
        private bool heldCR = false;
        private bool haveCompleteLine = false;
        private bool sameEncodings = true;

        public FMSEncodingStream(Stream sout, String asrcEncoding, String adestEncoding, String adestLineTerm)
        {
            outStream = sout;

            // set defaults before var params are checked to override
            try
            {
                // The system default encoding is used for both source and destination, unless the
                // caller overrides either one below.
                srcEncoding = destEncoding = Encoding.GetEncoding(0).WebName;
            }
            catch (Exception)
            {
                // default in-case .NET does not allow for reflection of encoding for default system encoding (0)
            }

            if (asrcEncoding != null)
                srcEncoding = asrcEncoding;
            if (adestEncoding != null)
                destEncoding = adestEncoding;
            if (adestLineTerm != null)
                destLineTerm = adestLineTerm;

            try
            {
                // An unknown encoding name makes the two encodings count as different rather than
                // failing construction.
                sameEncodings = Encoding.GetEncoding(srcEncoding).Equals(Encoding.GetEncoding(destEncoding));
            }
            catch (ArgumentException)
            {
                sameEncodings = false;
            }
            UTF8Encoding utf8 = new UTF8Encoding();   // make sure to use UTF8 encoding
            // The terminator is always emitted as UTF-8 bytes, whatever destEncoding is set to.
            destLineTermBytes = utf8.GetBytes(destLineTerm);
        }

        // buffer data, only write bytes to outStream that are known to be on a line
        // boundary, write the line termination bytes desired followed by the line data bytes
        // if this method has been called since the last flush()
        public override void Write(Byte[] ba, int off, int len)
        {
            if (ba == null)
            {
                throw new ArgumentNullException();
            }
            else if ((off < 0) || (off > ba.Length) || (len < 0) ||
                      ((off + len) > ba.Length) || ((off + len) < 0))
            {
                throw new ArgumentOutOfRangeException();
            }
            else if (len == 0)
            {
                return;
            }

            if (heldCR && ba[off] != LF)
            {
                buffer.WriteByte(CR);
            }
            heldCR = false;

            int prevOff = off;

            int maxOffAndLen = off + len;
            for (int i = off; i < maxOffAndLen; i++)
            {
                // if byte being examined is a Carriage Return (CR)
                if (ba[i] == CR)
                {
                    // A CR is not copied here. A following LF turns the pair into
                    // destLineTermBytes; a lone CR goes out with the bytes after it.
                    lastByteWasCR = true;
                    NumCRLFs += 1;
                    continue;
                }

                // else if byte being examined is a Line Feed (LF)
                else if (ba[i] == LF)
                {
                    // if we are a LF preceded by a CR
                    if (lastByteWasCR == true)
                    {
                        // The line's bytes, less the CR, and destLineTermBytes replace the CRLF.
                        if ((i - 1 - prevOff) > 0)
                        {
                            buffer.Write(ba, prevOff, i - 1 - prevOff);
                        }
                        buffer.Write(destLineTermBytes, 0, destLineTermBytes.Length);
                        haveCompleteLine = true;
                        prevOff = i + 1; // remove CR - we will output destLineTermBytes instead
                        lastByteWasCR = false;
                        NumCRLFs -= 1;
                        numCRLFs++;
                        continue;
                    }
                    else  // we are a LF NOT preceded by a CR
                    {
                        lastByteWasCR = false;
                        numLFs++;
                        // fall-through
                    }
                }
                else  // byte being examined is neither a CR or LF so just record stats
                {
                    lastByteWasCR = false;
                    numCharBytes++;
                    continue;
                }

                // else the last byte was not a CR and the byte being examined is a LF,
                // so we have completed a line - output data buffer

                if ((i - prevOff) > 0)  // only bother writing if there is a length > 0
                {
                    buffer.Write(ba, prevOff, i - prevOff);
                }

                buffer.Write(destLineTermBytes, 0, destLineTermBytes.Length);
                prevOff = i + 1; // remove LF - we will output destLineTermBytes instead
                haveCompleteLine = true;
            }

            // write any left over data
            srcBytes += len;
            if (lastByteWasCR)
            {
                maxOffAndLen--; // hold back the CR that ends this write - see heldCR
            }

            // if the encodings are the same
            if (sameEncodings)
            {
                // With matching encodings, the remaining tail is buffered and flushed on every
                // call, so only a held CR stays back between writes.
                if ((maxOffAndLen - prevOff) > 0)
                {
                    // just write it out directly without going through a StreamWriter, for speed
                    buffer.Write(ba, prevOff, maxOffAndLen - prevOff);
                }
                // and we are done - nothing left to write!
                Flush();
                heldCR = lastByteWasCR;
                return;
            }

            // need to flush pending complete lines so we do not re-encode them
            if (haveCompleteLine)
            {
                // Complete lines must go out before the partial tail is appended, so that only the
                // unfinished line stays in the buffer.
                Flush();
            }
            // write out anything left over that isn't known to be on a line boundary yet
            if ((maxOffAndLen - prevOff) > 0)  // add incomplete lines to buffer stream
            {
                buffer.Write(ba, prevOff, maxOffAndLen - prevOff);
            }
            heldCR = lastByteWasCR;

            // end of write() method
        }

        // alternative write that accepts a string and write it with a char-to-byte encoding
        public void Write(String s)
        {
            // The string is always encoded as UTF-8, whatever srcEncoding says.
            UTF8Encoding utf8 = new UTF8Encoding();   // make sure to use UTF8 encoding
            byte[] bytes = utf8.GetBytes(s);
            Write(bytes, 0, bytes.Length);
        }

        public override void Flush()
        {
            if (heldCR)
            {
                buffer.WriteByte(CR);
                heldCR = false;
            }
            if (buffer.Length > 0)
            {
                if (sameEncodings)
                {
                    if (outStream != null)
                    {
                        buffer.WriteTo(outStream);
                        outStream.Flush();
                    }
                    destBytes += buffer.Length;
                }
                else
                {
                    // The buffered bytes are converted from srcEncoding to destEncoding, and
                    // destBytes counts the converted bytes.
                    byte[] bb = Encoding.Convert(Encoding.GetEncoding(srcEncoding), Encoding.GetEncoding(destEncoding),
                                                 buffer.GetBuffer(), 0, (int)buffer.Length);
                    if (outStream != null)
                    {
                        outStream.Write(bb, 0, bb.Length);
                        outStream.Flush();
                    }
                    destBytes += bb.Length;
                }
                // A fresh MemoryStream replaces the old one instead of resetting it, so the old
                // backing array is not reused.
                buffer = new MemoryStream();
            }

            haveCompleteLine = false;
        }

        public override void Close()
        {
            Flush();
            if (outStream != null)
            {
                outStream.Close();
            }
        }

        public long DestBytes
        {
            get { return destBytes; }
        }

        public long SrcBytes
        {
            get { return srcBytes; }
        }

        private int numLFs = 0;
        public int NumLFs
        {
            get { return numLFs; }
            set { numLFs = value; }
        }
        private int numCRLFs = 0;
        public int NumCRLFs
        {
            get { return numCRLFs; }
            set { numCRLFs = value; }
        }
        private int numCharBytes = 0;
        public int NumCharBytes
        {
            get { return numCharBytes; }
        }

        /// <summary>
        /// This zeroes the same counter twice, once through the property and once through the
        /// field.
        /// </summary>
        public void RresetStats()
        {
            NumCRLFs = 0;
            numCRLFs = 0;
            numLFs = 0;
            numCharBytes = 0;
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanTimeout
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            // This reports only the bytes still held in the buffer, not the total bytes written.
            get { return buffer.Length; }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int ReadTimeout
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int WriteTimeout
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count,
            AsyncCallback callback, Object state)
        {
            throw new NotSupportedException();
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count,
            AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        [Obsolete]
        protected override WaitHandle CreateWaitHandle()
        {
            throw new NotSupportedException();
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            throw new NotSupportedException();
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            throw new NotSupportedException();
        }

        public override int ReadByte()
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void WriteByte(byte value)
        {
            throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

    }
}

using System;

namespace TorroVia
{
    /// <summary>
    /// Provides array manipulation in addition to
    /// the System.Array class. This class is a utility
    /// wrapper class that provides array manipulation beyond
    /// that of System.Array and has been developed to reduce
    /// the amount of code and provide some standard functions.
    /// </summary>
    public class Memory
    {
        private Memory() { }

        /// <summary>
        /// Returns whether the two byte arrays have equal bytes from the offsets to the end.
        /// This method will compare two byte arrays even if they are of different sizes.
        /// Trailing data is ignored for the test.
        /// This method extends the functionality of Array.Equals.
        /// </summary>
        public static bool Compare(byte[] a, int aoffset, byte[] b, int boffset)
        {
            bool equalvalues = false;

            // A zero-length pattern, or an offset at or past the end, always gives false.
            if (aoffset < a.Length)
            {
                if (boffset < b.Length)
                {
                    // b, read from boffset to its end, is the pattern and must fit in the rest of
                    // a. Any bytes of a after the match are ignored.
                    if ((b.Length - boffset) <= (a.Length - aoffset))
                    {
                        int i = aoffset;
                        int e = boffset;

                        equalvalues = true;
                        for (e = boffset; equalvalues && e < b.Length; e++)
                        {
                            if (a[i] != b[e]) equalvalues = false;
                            i++;
                        }
                    }
                }
            }

            return equalvalues;
        }

        /// <summary>
        /// Returns whether the two char arrays have equal chars from the offsets to the end.
        /// This method will compare two char arrays even if they are of different sizes.
        /// Trailing data is ignored for the test.
        /// This method extends the functionality of Array.Equals.
        /// </summary>
        public static bool Compare(char[] a, int aoffset, char[] b, int boffset)
        {
            bool equalvalues = false;

            // A zero-length pattern, or an offset at or past the end, always gives false.
            if (aoffset < a.Length)
            {
                if (boffset < b.Length)
                {
                    // b, read from boffset to its end, is the pattern and must fit in the rest of
                    // a. Any chars of a after the match are ignored.
                    if ((b.Length - boffset) <= (a.Length - aoffset))
                    {
                        int i = aoffset;
                        int e = boffset;

                        equalvalues = true;
                        for (e = boffset; equalvalues && e < b.Length; e++)
                        {
                            if (a[i] != b[e]) equalvalues = false;
                            i++;
                        }
                    }
                }
            }

            return equalvalues;
        }

        /// <summary>
        ///  Searches forward through the buffer for the first occurrence of bytes
        ///  representing a search token starting at <c>startposition</c>. If the
        /// token is found then the first occurrence results in the index of the
        /// token returned as a position.  If no token is found then a -1 is returned.
        /// </summary>
        public static int Search(byte[] buffer, int size, int startposition, byte[] token)
        {
            int index = startposition;
            bool found = false;

            // size bounds the search, so data in the array beyond size is never matched. An empty
            // token never matches because Compare rejects it.
            while ((found == false) && (index < size) && ((index + token.Length) <= size))
            {
                if (Compare(buffer, index, token, 0) != true)
                {
                    index += 1;
                    continue;
                }

                found = true;
            }

            if (found == false)
                return -1;

            return index;
        }

        /// <summary>
        /// Searches forward through the buffer for the first occurrence of chars
        /// representing a search token starting at <c>startposition</c>. If the
        /// token is found then the first occurrence results in the index of the
        /// token returned as a position.  If no token is found then a -1 is returned.
        /// </summary>
        public static int Search(char[] buffer, int size, int startposition, char[] token)
        {
            int index = startposition;
            bool found = false;

            // size bounds the search, so data in the array beyond size is never matched. An empty
            // token never matches because Compare rejects it.
            while ((found == false) && (index < size) && ((index + token.Length) <= size))
            {
                if (Compare(buffer, index, token, 0) != true)
                {
                    index += 1;
                    continue;
                }

                found = true;
            }

            if (found == false)
                return -1;

            return index;
        }

        /// <summary>
        /// Searches forward through the buffer for the first occurrence of bytes
        /// representing a search token starting at index 0. If the token is found
        /// then the first occurrence results in the index of the token returned
        /// as a position. If no token is found then a -1 is returned.
        /// </summary>
        public static int Search(byte[] buffer, int size, byte[] token)
        {
            return Search(buffer, size, 0, token);
        }

        /// <summary>
        /// Searches forward through the buffer for the first occurrence of chars
        /// representing a search token starting at index 0. If the token is found
        /// then the first occurrence results in the index of the token returned
        /// as a position. If no token is found then a -1 is returned.
        /// </summary>
        public static int Search(char[] buffer, int size, char[] token)
        {
            return Search(buffer, size, 0, token);
        }

        /// <summary>
        /// Searches forward through the buffer for the first occurrence of bytes
        /// representing a search token starting at index 0. If the token is found
        /// then the first occurrence results in the index of the token returned
        /// as a position. If no token is found then a -1 is returned.
        /// </summary>
        public static int Search(byte[] buffer, byte[] token)
        {
            return Search(buffer, buffer.Length, 0, token);
        }

        /// <summary>
        /// Searches forward through the buffer for the first occurrence of
        /// chars representing a search token starting at index 0. If the token
        /// is found then the first occurrence results in the index of the token
        /// returned as a position. If no token is found then a -1 is returned.
        /// </summary>
        public static int Search(char[] buffer, char[] token)
        {
            return Search(buffer, buffer.Length, 0, token);
        }

        /// <summary>
        /// Copies length number of bytes from offset source index of source byte array
        /// to offset destination index of destination byte array.
        /// </summary>
        public static void Copy(byte[] source, int sourceindex, byte[] destination, int destinationindex, int length)
        {
            // A zero or negative length is skipped instead of reaching Array.Copy, which would
            // throw on a negative one.
            if (length > 0)
                Array.Copy(source, sourceindex, destination, destinationindex, length);
        }

        /// <summary>
        /// Copies length number of chars from offset source index of source char array
        /// to offset destination index of destination char array.
        /// </summary>
        public static void Copy(char[] source, int sourceindex, char[] destination, int destinationindex, int length)
        {
            if (length > 0)
                Array.Copy(source, sourceindex, destination, destinationindex, length);
        }
    }
}

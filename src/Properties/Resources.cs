/*
 * The program's embedded files: the cursors of the desktop clock and the tick of the clock face.
 */
using System.IO;

namespace SwissRailwayClock.Properties
{
    internal static class Resources
    {
        /// <summary>
        /// Each get reads the resource again and returns a new array, so callers may change it
        /// freely.
        /// </summary>
        internal static byte[] Move { get { return Bytes("Move.cur"); } }
        internal static byte[] ZoomInOut { get { return Bytes("ZoomInOut.cur"); } }
        internal static byte[] MagicWand { get { return Bytes("MagicWand.cur"); } }
        /// <summary>
        /// Each get opens a new stream that the caller owns and must dispose. When no resource has
        /// that name, this returns null.
        /// </summary>
        internal static Stream TickTockClock { get { return Open("TickTockClock.wav"); } }

        private static Stream Open(string name)
        {
            // The names are looked up under the SwissRailwayClock.Resources prefix, for example
            // SwissRailwayClock.Resources.Move.cur.
            return typeof(Resources).Assembly.GetManifestResourceStream("SwissRailwayClock.Resources." + name);
        }

        private static byte[] Bytes(string name)
        {
            // Both streams are disposed once the copy has been turned into an array.
            using (Stream stream = Open(name))
            using (MemoryStream bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}

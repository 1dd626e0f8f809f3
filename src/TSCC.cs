using System;
using OblaLio.Win32;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using OblaLio.Journal;
using System.Drawing.Imaging;
using Microsoft.Win32;

namespace OblaLio.Avi
{
    /// <summary>
    /// TSCC is used as a singleton.  The version is kept in a single static instance, and the private
    /// constructor prevents multiple instances.
    /// </summary>
    class TSCC
    {
        short versionMajor = 1;
        short versionMinor;
        uint version;

        public static uint Version
        {
            get { return instance.version; }
        }

        TSCC()
        {
            // Packs the minor and major versions into a single value for TSCCSTATE.version.
            version = UnsafeNativeMethods.MakeUInt32(versionMinor, versionMajor);
        }

        /// <summary>
        /// Created once when the type first loads. Version reads only from this instance.
        /// </summary>
        static TSCC instance = new TSCC();

        /// <summary>
        /// Pack = 1 keeps the layout byte-exact for the codec parameters handed over as lpParms.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TSCCSTATE
        {
            public UInt32 encodeKey;       //!< encode key (used to generate compression tables, 0 for default)
            public UInt32 fccHandler;      //!< fccHandler is used to choose one of multiple such installed drivers
            public UInt32 version;         //!< fccHandler version
            public Int32 quality;          //!< quality used for pass 0 encode ( 0..10000 ) -1 for default (time mode only, set to 0 for frame-accurate)
        }


    }


}

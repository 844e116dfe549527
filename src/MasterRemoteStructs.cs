using System;
using System.Runtime.InteropServices;

namespace MasterRemoteConnection
{
    /*
    C++: servicepc.h
    use dummy char pad[x] so that can use MasterServicePC.dll
    adjustment of data alignment : 1byte
    */

    public enum targetComm
    {
        USB = 1,
        ETHERNET = 2,
        USBSCPI = 3
    }

    /// <summary>
    /// Packed to one byte so the layout matches the native library: two 16-bit fields and then a
    /// 64-bit value at offset 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct tRemoteCmd
    {
        public ushort usReqType;/**< Request category */
        public ushort usCmd;    /**< Request command  */
        public long xlValue;    /**< Data specified by the command */
    };


    /// <summary>
    /// Ptr and xlData share offset 12, so a reply's data reads either as a number or as a pointer
    /// to text or bytes; ISize, the size of the data Ptr points to, follows them at offset 20.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct tUsrEvt
    {
        [FieldOffset(0)]
        public ushort usRequestType;	/**< Request category */
        [FieldOffset(2)]
        public ushort usAppId;  /**< application ID */
        [FieldOffset(4)]
        public int timestamp;/**< time */
        [FieldOffset(8)]
        public ushort usUsrEvtCode; /**< user event code */
        [FieldOffset(10)]
        public ushort usType;    /**< data type */
        [FieldOffset(12)]
        public Int64 xlData;    /**< data */
        [FieldOffset(12)]
        public IntPtr Ptr;    /**< data Ptr */
        [FieldOffset(20)]
        public int ISize;    /**< data size */
    };
}

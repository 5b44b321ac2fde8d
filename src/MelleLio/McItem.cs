/*
 * Defines a COM-visible value type with two ints, a DateTime marshaled as a struct, two strings
 * marshaled as BSTRs and a string array that uses default marshaling.
 */
using System;
using System.Runtime.InteropServices;

namespace MelleLio
{
    [ComVisible(true)]
    public struct McItem
    {
        public int itIndex;
        public int scanResult;
        [MarshalAs(UnmanagedType.Struct)]
        public DateTime dtRec;
        [MarshalAs(UnmanagedType.BStr)]
        public string strItemId;
        [MarshalAs(UnmanagedType.BStr)]
        public string strMail;
        public string[] strAProps;
    }
}

/*
 * Declares a COM interface that derives from IUnknown only, so it binds through its vtable rather
 * than IDispatch, with a fixed GUID. Its methods take strings and indexes and return int results,
 * and they hand back items as McItem values and folder names as a string array.
 */
using System;
using Microsoft.Exchange.WebServices.Data;
using System.Runtime.InteropServices;
using RenmeTix;

namespace MelleLio
{
    [System.Security.SuppressUnmanagedCodeSecurity,
    System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown),
    Guid("773F7FDD-4FFA-4087-AFF2-D4AF76E79E4A"),
    ComVisible(true)]
    public interface IMcEWSInterface
    {
        int init(string strImpUsr, string strImpPwd);

        int initFolder(string strMailId);

        void initPubFolder(string strPubFolderName, bool bRecursive);

        int getPubFolderList(string strPubFolder, out string[] strAFldrs);

        /// <summary>
        /// numItems is passed by ref, so the implementation can read the caller's value and write a
        /// new one back.
        /// </summary>
        int getFirstItem(out McItem mcItem, ref int numItems);

        int getNextItem(out McItem mcItem);

        int deleteItem(int itemIndex);

        int updateItem(int itemIndex, string strData);

    }
}

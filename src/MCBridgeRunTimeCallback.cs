/*
 * Defines the COM-visible progress callback signature, a position and a message, that RunTime
 * builds from a native pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace PELSATOR
{
    #region callback Delegate
    [Guid("0D4B74F2-413E-4DB4-907F-F0306AAD078D")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public delegate bool RunTimeCallback(int smartPosition, string text);
    #endregion callback Delegate
}

/*
 * Passes an encoded connection string to GetABCString on a COM object, which is created from its
 * ProgID on first use and then reused; null or empty input returns an empty string.
 */
using System;

namespace Kingdee.Beldelix.AutomaticUpdate.Package
{
    public class AccountHelper
    {
        static private dynamic m_InterOp;

        public static string DecodeConnStr(string encodeConnStr)
        {
            if (string.IsNullOrEmpty(encodeConnStr))
            {
                return string.Empty;
            }

            if (null == m_InterOp)
            {
                Type interType = Type.GetTypeFromProgID("KdSvrmgrUpdate.clsInterOP");
                m_InterOp = Activator.CreateInstance(interType);
            }

            return m_InterOp.GetABCString(encodeConnStr);
        }
    }
}

/*
 * Plain data holder with two public, freely writable fields and no behaviour.
 */
using System;

namespace Jaltevo.Plugins.MMP
{
    class MMPClientContactGroup
    {
        /// <summary>
        /// Stays zero until a caller assigns it; nothing here enforces uniqueness.
        /// </summary>
        public UInt64 id = 0;
        public String name = String.Empty;
    }
}

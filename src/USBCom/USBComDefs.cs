/*
 * Holds one assembly-internal constant, MaxChannelCounter, set to 32.
 */
using System;

namespace com.lanmeno.telvonia.IO.NETFramework.USBCom
{
    internal static class USBComDefs
    {
        public const Int32 MaxChannelCounter = 32;
    }
}

/*
 * Holds HwChannelData items in one list, which is created once and filled in place.
 */
using System.Collections.Generic;

namespace com.lanmeno.telvonia.IO.NETFramework.USBCom
{
    public class HwGeneralData
    {
        public IList<HwChannelData> DataArray { get; } = new List<HwChannelData>();
    }
}

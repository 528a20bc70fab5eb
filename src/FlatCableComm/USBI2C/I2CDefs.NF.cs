namespace com.lanmeno.telvonia.IO.NETFramework.FlatCableComm.USBI2C
{
    #region Enums

    #endregion

    #region Structs

    #endregion

    #region Classes

    #endregion

    #region Callback methods

    #endregion

    #region Interfaces

    #endregion
}

/*
 * Declares the two COM interfaces of Excel's real-time data protocol: IRtdServer, which Excel
 * calls to start and stop the server, connect and disconnect topics, pull refreshed data and check
 * its heartbeat, and IRTDUpdateEvent, which the server calls back to signal new data. ComImport
 * with a fixed Guid and TypeIdentifier binds each to the existing COM type, and DispId fixes each
 * member's dispatch id.
 */
using Microsoft.Win32;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
namespace Microsoft.Office.Interop.Excel
{
  [TypeIdentifier, Guid("EC0E6191-DB51-11D3-8F3E-00C04F3651B8"), ComImport]
  public interface IRtdServer
  {
    [DispId(10)]
    int ServerStart(IRTDUpdateEvent callback);
    /// <summary>
    /// Topic strings arrive as a SAFEARRAY of VARIANTs by reference, and newValues is passed by
    /// reference so its value can be changed during the call.
    /// </summary>
    [DispId(11)]
    object ConnectData(int topicId, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_VARIANT)] ref Array strings, ref bool newValues);
    [DispId(12)]
    [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_VARIANT)]
    Array RefreshData(ref int topicCount);
    [DispId(13)]
    void DisconnectData(int topicId);
    [DispId(14)]
    int Heartbeat();
    void ServerTerminate();
  }


    [Guid("A43788C1-D91B-11D3-8F39-00C04F3651B8"), TypeIdentifier, ComImport]
  public interface IRTDUpdateEvent
  {
    [DispId(10)]
    void UpdateNotify();
    [DispId(11)]
    int HeartbeatInterval { get; set; }
    [DispId(12)]
    void Disconnect();
  }

   
}

/*
 * Static wrappers around FDT interface calls for channel scans, hardware identification, channel
 * collections, sub topology scans and parameters. Each wrapper traces entry, makes the call inside
 * try/catch, clears the static LastError on success or stores the exception message there, traces
 * the result and returns a fallback (false, null or "") instead of throwing. LastError is shared
 * by all wrappers, so it must be read right after the call of interest, before any other wrapper
 * runs. The instance constructor only resets that shared field.
 */
using Jigfdt.Fdt100;
using PWUtil5;
using System;
using PWID.Interfaces;
using PWID.Enumerations;
using PWID.Classes;

namespace PWBaseAddin.TopologyScan.Classes
{
  public class modFdtCall
  {
    #region Constructor and event handling

    public modFdtCall()
    {
      // Creating an instance clears the static LastError for every caller, not just for this
      // instance.
      m_LastError = "";
    }

    #endregion

    #region Properties

    public static String LastError
    {
      get
      {
        return m_LastError;
      }
    }

    #endregion

    #region Methods

    /// <summary>
    /// The untyped channel is cast inside the try block, so a channel without IFdtChannelScan ends
    /// in the catch and returns false with LastError set.
    /// </summary>
    public static bool CancelAction(IQuaneVelProjectNode node, object channel, String invokeid)
    {
      Boolean boolret = false;

      PWDebug.TraceFdtIn("IFdtChannelScan->CancelAction", node);
      try
      {
        boolret = ((IFdtChannelScan)channel).CancelAction(invokeid);
        m_LastError = "";
      }
      catch (Exception e)
      {
        m_LastError = "Error in IFdtChannelScan->CancelAction(" + e.Message + ")";
        PWDebug.ShowData(null, node, 1, m_LastError);
        boolret = false;
      }
      PWDebug.TraceFdtOut("IFdtChannelScan->CancelAction RETURN: " + boolret.ToString(), node);

      return (boolret);
    }

    public static bool ScanRequest(IQuaneVelProjectNode node, object channel, String invokeid, String request)
    {
      Boolean boolret = false;

      PWDebug.TraceFdtIn ("IFdtChannelScan->ScanRequest", node);
      // The invoke id and request text are written before the call, so they appear in the trace
      // even when the call throws.
      PWDebug.ShowData (0, "ScanRequest: " + invokeid + " <" + request + ">");
      try
      {
        boolret = ((IFdtChannelScan)channel).ScanRequest (invokeid, request);
        m_LastError = "";
      }
      catch (Exception e)
      { 
        m_LastError = "Error in IFdtChannelScan->ScanRequest(" + e.Message + ")";
        PWDebug.ShowData (null, node, 1, m_LastError);
        boolret = false;
      }
      PWDebug.TraceFdtOut ("IFdtChannelScan->ScanRequest RETURN: " + boolret.ToString(), node);

      return (boolret);
    }

   
    /// <summary>
    /// As with the channel scan request, the untyped dtm is cast inside the try block, so a missing
    /// IDtmHardwareIdentification shows up as false plus LastError.
    /// </summary>
    public static bool ScanHardwareRequest (IQuaneVelProjectNode node, object dtm, String invokeid, String request)
    {
      Boolean boolret = false;

      PWDebug.TraceFdtIn ("IDtmHardwareIdentification->ScanHardwareRequest", node);
      PWDebug.ShowData (0, "ScanRequest: " + invokeid + " <" + request + ">");
      try
      {
        boolret = ((IDtmHardwareIdentification)dtm).ScanHardwareRequest (invokeid, request);
        m_LastError = "";
      }
      catch (Exception e)
      { 
        m_LastError = "Error in IDtmHardwareIdentification->ScanHardwareRequest(" + e.Message + ")";
        PWDebug.ShowData (null, node, 1, m_LastError);
        boolret = false;
      }
      PWDebug.TraceFdtOut ("IDtmHardwareIdentification->ScanHardwareRequest RETURN: " + boolret.ToString(), node);

      return (boolret);
    }


   

    /// <summary>
    /// Overload picked by the static type of the second argument: an object goes to the
    /// IFdtChannelScan version, an IDtmHardwareIdentification comes here.
    /// </summary>
    public static bool CancelAction(IQuaneVelProjectNode node, IDtmHardwareIdentification hardident, string invokeid)
    {
      Boolean boolret = false;

      PWDebug.TraceFdtIn ("IDtmHardwareIdentification->CancelAction", node);
      try
      {
        boolret = hardident.CancelAction (invokeid);
        m_LastError = "";
      }
      catch (Exception e)
      {
        m_LastError = "Error in IDtmHardwareIdentification->CancelAction(" + e.Message + ")";
        PWDebug.ShowData (null, node, 1, m_LastError);
        boolret = false;
      }
      PWDebug.TraceFdtOut ("IDtmHardwareIdentification->CancelAction RETURN: " + boolret.ToString(), node);

      return (boolret);

    }

    /// <summary>
    /// Returns null on failure; the trace below tells a null result apart from a collection.
    /// </summary>
    public static IFdtChannelCollection GetChannels(IQuaneVelProjectNode node, IDtmChannel ch)
    {
      IFdtChannelCollection channelcol = null;

      PWDebug.TraceFdtIn ("IDtmChannel->GetChannels", node);
      try
      {
        channelcol = ch.GetChannels();
        m_LastError = "";
      }
      catch (Exception e)
      {
        m_LastError = "Error in IDtmChannel->GetChannels(" + e.Message + ")";
        PWDebug.ShowData (null, node, 1, m_LastError);
        channelcol = null;
      }
      if (channelcol != null) 
      {
        PWDebug.TraceFdtOut ("IDtmChannel->GetChannels RETURN: " + channelcol.ToString(), node);
      }
      else 
      {
        PWDebug.TraceFdtOut ("IDtmChannel->GetChannels RETURN: NULL", node);
      }
      return (channelcol);
    }


    /// <summary>
    /// Returns null on failure. The FDT channel collection is 1-based.
    /// </summary>
    public static IFdtChannel get_Item(IQuaneVelProjectNode node, IFdtChannelCollection channelcollection, object index)
    {
      IFdtChannel channel = null;

      PWDebug.TraceFdtIn ("IFdtChannelCollection->get_Item", node);
      try
      {
        channel = channelcollection[index];
        m_LastError = "";
      }
      catch (Exception e)
      {
        m_LastError = "Error in IFdtChannelCollection->get_Item(" + e.Message + ")";
        PWDebug.ShowData (null, node, 1, m_LastError);
        channel = null;
      }
      // index.ToString() is called only when a channel was returned.
      PWDebug.TraceFdtOut ("IFdtChannelCollection->get_Item RETURN: " + (channel != null ? "channel " + index.ToString() : "NULL"), node);
      return (channel);
    }

   
    /// <summary>
    /// On failure this returns null rather than "", and the trace then shows an empty result text.
    /// </summary>
    public static String GetChannelPath(IQuaneVelProjectNode node, IFdtChannel chobj)
    {
      String strret = "";

      PWDebug.TraceFdtIn ("IFdtChannel->GetChannelPath", node);
      try
      {
        strret = chobj.GetChannelPath();
        m_LastError = "";
      }
      catch (Exception e)
      {
        m_LastError = "Error in IFdtChannel->GetChannelPath(" + e.Message + ")";
        PWDebug.ShowData (null, node, 1, m_LastError);
        strret = null;
      }
        
      PWDebug.TraceFdtOut ("IFdtChannel->GetChannelPath RETURN: " + strret, node);
      return (strret);

    }

    

    /// <summary>
    /// Overload for a sub topology scan, which takes no request text, unlike the IFdtChannelScan
    /// version.
    /// </summary>
    public static bool ScanRequest(IQuaneVelProjectNode node, IFdtChannelSubTopology topology, string invokeid)
    {
      Boolean boolret = false;

      PWDebug.TraceFdtIn("IFdtChannelSubTopology->ScanRequest", node);
      try
      {
        boolret = topology.ScanRequest(invokeid);
        m_LastError = "";
      }
      catch (Exception e)
      {
        m_LastError = "Error in IFdtChannelSubTopology->ScanRequest(" + e.Message + ")";
        PWDebug.ShowData(null, node, 1, m_LastError);
        boolret = false;
      }
      PWDebug.TraceFdtOut("IFdtChannelSubTopology->ScanRequest RETURN: " + boolret.ToString(), node);

      return (boolret);
    }


    public static String SetChildrenAddresses(IQuaneVelProjectNode node, IFdtChannelSubTopology2 topology, String devicelist)
    {
      String strret = "";

      PWDebug.TraceFdtIn ("IFdtChannelSubTopology2->SetChildrenAddressesDEVICELIST: " + devicelist, node);
      try
      {
        strret = topology.SetChildrenAdresses (devicelist);
        m_LastError = "";
        // A null answer is turned into "" while LastError stays cleared, so an empty string here
        // can mean either an empty answer or a failure; only LastError tells them apart.
        if (strret == null) 
        {
          strret = "";
        }
      }
      catch (Exception e)
      { 
        m_LastError = "Error in IFdtChannelSubTopology2->SetChildrenAddresses(" + e.Message + ")";
        PWDebug.ShowData (null, node, 1, m_LastError);
        strret = "";
      }
      PWDebug.TraceFdtOut ("IFdtChannelSubTopology2->SetChildrenAddresses RETURN: " + strret.ToString(), node);

      return (strret);
    }




    /// <summary>
    /// Returns "" on failure, also when the driver returns null without throwing.
    /// </summary>
    public static String GetParameters(IQuaneVelProjectNode node, IDtmParameter pars, string parameterpath)
    {
      String strret = "";

      PWDebug.TraceFdtIn("IDtmParameter->GetParameters", node);
      try
      {
        strret = pars.GetParameters(parameterpath);
        m_LastError = "";
        // A null answer counts as success: LastError stays "" even though the result is the same
        // as on failure.
        if (strret == null)
        {
          strret = "";
        }
      }
      catch (Exception e)
      {
        m_LastError = "Error in IDtmParameter->GetParameters(" + e.Message + ")";
        PWDebug.ShowData(null, node, 1, m_LastError);
        strret = "";
      }
      // strret is never null at this point, so ToString() is safe here.
      PWDebug.TraceFdtOut("IDtmParameter->GetParameters RETURN: " + strret.ToString(), node);

      return (strret);
    }



    /// <summary>
    /// Returns false both when the DTM refuses the parameters and when the call throws; LastError
    /// is set only in the second case.
    /// </summary>
    public static bool SetParameters(IQuaneVelProjectNode node, IDtmParameter pars, string parameterpath, string xmldoc)
    {
      Boolean boolret = false;

      PWDebug.TraceFdtIn ("IDtmParameter->SetParameters", node);
      try
      {
        boolret = pars.SetParameters(parameterpath, xmldoc);
        m_LastError = "";
      }
      catch (Exception e)
      {
        m_LastError = "Error in IDtmParameter->SetParameters(" + e.Message + ")";
        PWDebug.ShowData (null, node, 1, m_LastError);
        boolret = false;
      }
      PWDebug.TraceFdtOut ("IDtmParameter->SetParameters RETURN: " + boolret.ToString(), node);

      return (boolret);
    }

    #endregion

    #region Variables

    /// <summary>
    /// Single static field shared by every wrapper and every instance; each call overwrites it.
    /// </summary>
    private static String m_LastError = "";

    #endregion

  }
}

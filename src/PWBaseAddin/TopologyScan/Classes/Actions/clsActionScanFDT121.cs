/*
 * Runs a topology scan over one channel of a device type manager (DTM), trying each supported
 * protocol in turn and collecting the devices it reports. StateMachine_Scan registers this object
 * as a callback observer; once registration completes, StartScan finds the channel and sends a
 * scan request tagged with m_RefId. Channels implementing IFdtChannelScan (FDT 1.2.1) answer
 * through IDtmScanEvents.OnScanResponse, and IFdtChannelSubTopology channels (FDT 1.2) answer
 * through IDtmEvents.OnScanResponse. Each response is run through a protocol-specific XSL
 * stylesheet and then FillScanList, which adds devices to m_ScanList. StartNextScan or the FDT 1.2
 * handler then moves m_CurrentProtocolIndex to the next protocol, or, after the last one,
 * interprets the results and switches to hardware identification.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.IO;
using Jigfdt.Fdt100;
using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan.Classes.Issues;
using PWBaseAddin.TopologyScan.Interfaces;
using PWUtil5;
using PWID.Interfaces;

namespace PWBaseAddin.TopologyScan.Classes.Actions
{
	public class clsActionScanFDT121 : clsActionScanBase, IDtmScanEvents, IDtmEvents
	{
		#region - Data -
		/// <summary>
		/// FDT topology scan request asking for all addresses. StartScan fills the %s bus category
		/// with the current protocol id, braces removed.
		/// </summary>
		string CSCANREQUEST = "<?xml version=\"1.0\"?>\n<FDT xmlns=\"x-schema:FDTTopologyScanRequestSchema.xml\" xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\">\n<ScanMode scanMode=\"allAddresses\" fdt:busCategory=\"%s\"/>\n</FDT>";
		/// <summary>
		/// Process-wide cache of FDT 1.2.1 stylesheet paths, keyed by protocol id with braces
		/// removed and upper-cased. Empty results are cached too, so a protocol with no stylesheet
		/// is looked up and logged only once.
		/// </summary>
		static Dictionary<string, string> m_FDT121XSLTransformList;
		/// <summary>
		/// Process-wide cache of FDT 1.2 stylesheet paths, keyed and filled the same way as the FDT
		/// 1.2.1 cache.
		/// </summary>
		static Dictionary<string, string> m_FDT12XSLTransformList;
		/// <summary>
		/// Set by StartScan only when the matched channel implements IFdtChannelScan; CancelAction
		/// needs it to cancel the outstanding request.
		/// </summary>
		IFdtChannelScan m_ChannelScan;
		/// <summary>
		/// Invoke id of the outstanding scan request; responses whose upper-cased id differs are
		/// not processed, and "" means no request is pending.
		/// </summary>
		string m_RefId = "";
		IDtmChannel m_DtmChannel = null;
		#endregion

		#region - Construction -
		static clsActionScanFDT121()
		{
			m_FDT121XSLTransformList = new Dictionary<string, string>();
			m_FDT12XSLTransformList = new Dictionary<string, string>();
		}

		/// <summary>
		/// Keeps only the protocols for which ValidateProtocol finds the channel and a stylesheet.
		/// If none pass, m_ProtocolCol is left unfiltered, so each protocol is still tried and
		/// reported as failing in StartScan.
		/// </summary>
		public clsActionScanFDT121(clsPWBaseAddin addin, clsTopologyNode node, IQuaneVelProjectNode scanprojnode, IDtmChannel chobj)
			: base(addin, node, scanprojnode)
		{
			// Must be set before the loop, because ValidateProtocol reads the channel collection
			// through m_DtmChannel.
			m_DtmChannel = chobj;

			// Find those protocols which are supported
			List<PWID.Classes.QuaneVelProtocol> list = new List<PWID.Classes.QuaneVelProtocol>();

			foreach (PWID.Classes.QuaneVelProtocol item in m_ProtocolCol)
			{
				if (ValidateProtocol(item))
				    list.Add(item);
			}

			if (list.Count > 0)
				m_ProtocolCol = list.AsReadOnly();
		}
		#endregion

		#region - Destruction -
		protected override Boolean Dispose(Boolean disposing)
		{
			// Releases the project node's object pointer only when both the node and the channel
			// were given; an exception from the End call is ignored so disposal always reaches
			// base.Dispose.
			if (disposing && m_ScanProjectNode != null && m_DtmChannel != null)
			{
				IAsyncResult result = m_ScanProjectNode.BeginReleaseObjectPointer(clsGuid.GetGuid(false), null, null);
				if (result != null)
				{
					try { m_ScanProjectNode.EndReleaseObjectPointer(result); } catch { }
				}
			}

			m_ChannelScan = null;
			m_DtmChannel = null;

			return base.Dispose(disposing);
		}
		#endregion

		#region - Methods -
		/// <summary>
		/// Returns the FDT 1.2 stylesheet path for a protocol, or "" if none is registered.
		/// $(QuaneVelPath) is expanded to the installation path.
		/// </summary>
		static public string GetFDT12XslTransformationFile(string protid, IQuaneVelSystemInformation quanevel)
		{
			string xslfile = "";
			// Normalises the key, so "{ab12}" and "AB12" share one cache entry.
			protid = clsStringUtil.RemoveBraces(protid).ToUpper();
			if (m_FDT12XSLTransformList.ContainsKey(protid) == false)
			{
				// A missing registry value yields "", which is cached as "no stylesheet" for this
				// protocol.
				xslfile = clsRegistry.GetRegValue(Microsoft.Win32.Registry.LocalMachine, quanevel.LocalMachineRegistryPath + @"TopologyScan", "FDT1.2IdentTransformations", protid, "").ToString();
				if (xslfile != "")
				{
					xslfile = xslfile.Replace("$(QuaneVelPath)", quanevel.Path);
				}

				m_FDT12XSLTransformList.Add(protid, xslfile);
			}
			else
			{
				xslfile = m_FDT12XSLTransformList[protid];
			}
			return xslfile;
		}


		/// <summary>
		/// Returns the FDT 1.2.1 stylesheet path for a protocol, or "" if none is found. The
		/// registry value is tried first, with $(QuaneVelPath) expanded. Otherwise the first *.xsl
		/// file in XMLSchemaPath plus the upper-cased id is used, and a missing folder or file is
		/// logged as an error. The result, found or not, is cached for later calls.
		/// </summary>
		static public string GetFDT121XslTransformationFile(string protid, IQuaneVelSystemInformation quanevel)
		{
			string xslfile = "";

			protid = clsStringUtil.RemoveBraces(protid).ToUpper();

			if (m_FDT121XSLTransformList.ContainsKey(protid) == false)
			{
				// First try to find explicite from registry

				xslfile = clsRegistry.GetRegValue(Microsoft.Win32.Registry.LocalMachine, quanevel.LocalMachineRegistryPath + @"TopologyScan", "FDT1.2.1IdentTransformations", protid, "").ToString();

				if (xslfile == "")
				{
					// then try to find in standard path
					string dirname = quanevel.XMLSchemaPath + clsStringUtil.RemoveBraces(protid);

					if (Directory.Exists(dirname))
					{
						string[] files = Directory.GetFiles(dirname, "*.xsl");
						// With several stylesheets in the folder, the first one Directory.GetFiles
						// returns is used.
						if (files.Length > 0) xslfile = files[0];
						else
						{
							string text;
							text = "No XSL Transformation found in directory (" + dirname + ")";
							PWDebug.ShowData(TraceClasses.Errors, text);
						}
					}
					else
					{
						string text;
						text = "XSL Transformation Directory not found (" + dirname + ")";
						PWDebug.ShowData(TraceClasses.Errors, text);
					}
				}
				else
				{
					xslfile = xslfile.Replace("$(QuaneVelPath)", quanevel.Path);
				}

				m_FDT121XSLTransformList.Add(protid, xslfile);
			}
			else
			{
				xslfile = m_FDT121XSLTransformList[protid];
			}

			return xslfile;

		}

		/// <summary>
		/// Applies the stylesheet at xslfile to srcxml and returns the output text. It returns ""
		/// with errortext left empty when xslfile is "", and returns "" with errortext set to the
		/// exception message when loading or transforming fails. Callers treat "" as failure.
		/// </summary>
		static public string TransformXml(string xslfile, string srcxml, ref string errortext)
		{
			string returnvalue = "";
			errortext = "";
			if (xslfile != "")
			{
				// Transform file into an xsl compiled transformation
				try
				{
					XslCompiledTransform transform = new XslCompiledTransform();

					// Execute the transform and output the results to stringwriter.
					XPathDocument doc = new XPathDocument(XmlReader.Create(new StringReader(srcxml),
						new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));
					StringBuilder sb = new StringBuilder();
					TextWriter stringwriter = new StringWriter(sb);
					// The stylesheet is loaded and compiled again on every call; only its path is
					// cached.
					transform.Load(xslfile);
					transform.Transform(doc, null, stringwriter);

					returnvalue = sb.ToString();

					PWDebug.ShowData(TraceClasses.Result, " Transformed Response <" + returnvalue + ">");
				}
				catch (Exception e)
				{
					errortext = e.Message;
					PWDebug.ShowData(TraceClasses.Result, " Transform exception <" + e.Message + ">");
				}
			}

			return returnvalue;
		}

		/// <summary>
		/// Only a request made through an IFdtChannelScan channel is cancelled through the DTM.
		/// m_RefId is cleared in every case, so a late response to the old request no longer
		/// matches and is not processed.
		/// </summary>
		public override bool CancelAction()
		{
			if (m_ChannelScan != null)
			{
				if (m_RefId != "")
				{
					modFdtCall.CancelAction(this.m_ScanProjectNode, m_ChannelScan, m_RefId);
				}
			}

			m_RefId = "";

			return base.CancelAction();
		}

		/// <summary>
		/// Starts the scan by restarting at the first protocol and registering this object for DTM
		/// callbacks. The work goes on in ProjectNode_AddObjectCallbackObserver; only a null async
		/// result ends the action here.
		/// </summary>
		protected override void StateMachine_Scan()
		{
			m_CurrentProtocolIndex = 0;

			IAsyncResult eventObserverResult = m_ScanProjectNode.BeginAddObjectCallbackObserver(clsGuid.GetGuid(false), this,
				new AsyncCallback(ProjectNode_AddObjectCallbackObserver), null);

			if (eventObserverResult == null)
			{
				m_TopologyNode.AddIssue(new clsIssueScanNotSupported(m_TopologyNode));
				m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError, "IQuaneVelProjectNode->BeginAddObjectCallbackObserver for dtm <" + m_ScanProjectNode.Caption + "> returned null");
				SetState(enumActionState.Done);
			}
		}
		#endregion

		#region - Helper Methods -
		/// <summary>
		/// Returns true when the configured channel exists on the DTM and a stylesheet for this
		/// protocol is found. The stylesheet must be FDT 1.2.1 for an IFdtChannelScan channel and
		/// FDT 1.2 otherwise. Failures are traced only, not added as issues.
		/// </summary>
		bool ValidateProtocol(PWID.Classes.QuaneVelProtocol prot)
		{
			bool returnvalue = false;
			string errortext = "";

			IFdtChannelCollection chcol = modFdtCall.GetChannels(m_ScanProjectNode, m_DtmChannel);
			IFdtChannel chobj = null;

			if (chcol != null)
			{
				// The FDT channel collection is 1-based, so the index runs from 1 to Count
				// inclusive.
				for (int i = 1; i <= chcol.Count; i++)
				{
					chobj = modFdtCall.get_Item(m_ScanProjectNode, chcol, i);
					if (chobj != null)
					{
						// With no channel name configured, the first non-null channel is taken.
						if (m_ChannelName == "")
						{
							returnvalue = true;
							break;
						}
						string path = modFdtCall.GetChannelPath(m_ScanProjectNode, chobj);
						string root = "";
						// And then remove trailing path components
						clsStringUtil.NextString(ref path, "/", ref root, true);
						if (path == m_ChannelName)
						{
							returnvalue = true;
							break;
						}
					}
				}
				if (returnvalue == false)
				{
					errortext = "Channel <" + m_ChannelName + "> not found in channel collection of dtm <" + m_ScanProjectNode.Caption + ">";
				}
			}
			else
			{
				errortext += "Determine IFdtChannelCollection for dtm <" + m_ScanProjectNode.Caption + "> failed. Error:";
				if (!string.IsNullOrEmpty(modFdtCall.LastError))
					errortext += modFdtCall.LastError;
				else
					errortext += "Unknown error";
			}

			if (returnvalue == true)
			{
				// chobj is only meaningful here when returnvalue is true, because the loop broke
				// on the matching channel.
				if (chobj is IFdtChannelScan)
				{
					if (clsActionScanFDT121.GetFDT121XslTransformationFile(prot.Id, m_QuaneVel) == "")
					{
						errortext = "No scan transformation found for node <" + m_ScanProjectNode.Caption + "> channel <" + m_ChannelName + "> protocol <" + prot.Name + " " + prot.Id + ">";
						returnvalue = false;
					}
				}
				else
				{
					if (clsActionScanFDT121.GetFDT12XslTransformationFile(prot.Id, m_QuaneVel) == "")
					{
						errortext = "No scan transformation found for node <" + m_ScanProjectNode.Caption + "> channel <" + m_ChannelName + "> protocol <" + prot.Name + " " + prot.Id + ">";
						returnvalue = false;
					}
				}
			}

			if (returnvalue == false)
			{
				PWDebug.ShowData(m_ScanProjectNode, PWUtil5.TraceClasses.Errors, errortext);
			}

			return returnvalue;
		}

		/// <summary>
		/// Moves to the next protocol, or finishes the protocol phase after the last one. When
		/// called off the GUI thread it re-posts itself through the GUI invoker and returns, so the
		/// index is advanced only on the GUI thread. A null add-in stops the chain without changing
		/// state.
		/// </summary>
		void StartNextScan()
		{
		    PWBaseAddin.BaseClasses.clsPWBaseAddin addin = this.m_Addin;
		    if (addin == null)
		        // stop, we're done!
		        return;

			if (addin.UIKernel.GUIThreadInvoker.InvokeRequired)
			{
				addin.UIKernel.GUIThreadInvoker.BeginInvoke(new DelegateStartNextAction(StartNextScan));
			}
			else
			{
				m_CurrentProtocolIndex++;
				// Example: with 3 protocols, index 2 becomes 3, which fails the test, so the
				// collected scan list is interpreted and the state machine moves on to hardware
				// identification.
				if (m_CurrentProtocolIndex < m_ProtocolCol.Count)
				{
					// StartScan runs through AsyncResultFactory rather than directly on the GUI
					// thread.
					AsyncResultFactory.StartAction(null, StartScan);
				}
				else
				{
					InterpretScanIdentification();
					SetScanState(clsActionScanBase.enumScanState.HardwareIdent);
					StateMachine();
				}
			}
		}

		/// <summary>
		/// Adds the devices in a transformed response to m_ScanList, each tagged with the current
		/// protocol. Whether a device is kept depends on its configuredState, the scan mode and the
		/// node's master configuration. A device already listed at the same address is merged
		/// instead of added twice.
		/// </summary>
		private void FillScanList(string response)
		{
			clsXml xml = new clsXml("x", "x-schema:DTMScanIdentSchema.xml");

			XmlElement scanidents = null;

			// Set before parsing, so any transformed response reaching this method counts as a
			// response that succeeded, which later lets an empty transformation move on to the
			// next protocol.
			m_ScanResponseSuccess = true;
			xml.XmlStream = response;
			scanidents = xml.GetFirstElement("x:FDT/x:ScanIdentifications", null);
			if (scanidents != null)
			{
				XmlElement el = null;
				for (int i = 0; i < scanidents.ChildNodes.Count; i++)
				{
					el = scanidents.ChildNodes[i] as XmlElement;
					if (el != null)
					{
						// Only ScanIdentification elements are filled from the XML; any other
						// child element keeps the default ConfiguredAndAvailable state and is
						// added with just its protocol set.
						clsSemanticIdList scanitem = new clsSemanticIdList(m_ProtocolCol[m_CurrentProtocolIndex]);

						enumConfiguredState configuredstate = enumConfiguredState.ConfiguredAndAvailable;
						bool additem = false;

						#region ***Determine config state of this device***

						scanitem.SetData(enumSemanticId.Protocol, m_ProtocolCol[m_CurrentProtocolIndex].Name);
						if (el.LocalName == "ScanIdentification")
						{
							scanitem.FillByScanIdentification(el, false);
							// Configured State is optional element in FDT schema
							if (el.HasAttribute("configuredState"))
							{
								// Values other than the two handled here, and a missing attribute,
								// leave the state at ConfiguredAndAvailable.
								switch (el.Attributes["configuredState"].Value)
								{
									case "configuredAndNotPhysicallyAvailable":
										configuredstate = enumConfiguredState.ConfiguredAndNotAvailable;
										break;
									case "availableButNotConfigured":
										configuredstate = enumConfiguredState.NotConfiguredAndAvailable;
										break;
								}
							}
						}
						#endregion

						#region ***Determine if what to do with this result***

						additem = (configuredstate == enumConfiguredState.ConfiguredAndAvailable);


						// ConfiguredAndAvailable devices are always kept. Example: in Plugged mode
						// a device reported as configuredAndNotPhysicallyAvailable is dropped,
						// while availableButNotConfigured is kept.
						if (additem == false)
						{
							if (m_TopologyNode.ScanEngine.ScanMode == enumScanMode.Lifelist)
							{
								additem = (configuredstate == enumConfiguredState.NotConfiguredAndAvailable);
							}
							else
							{
								switch (m_TopologyNode.MasterConfiguration)
								{
									// Add issue
									case enumMasterConfiguration.Issue:
										// In Issue mode no device outside ConfiguredAndAvailable
										// is kept, and at most one MasterConfiguration issue is
										// added to the node.
										bool addissue = true;
										foreach (PWBaseAddin.TopologyScan.Classes.Issues.clsIssueBase issueitem in m_TopologyNode.IssueList)
										{
											if (issueitem.IssueType == PWBaseAddin.TopologyScan.Classes.Issues.enumIssueType.MasterConfiguration)
											{
												addissue = false;
												break;
											}
										}
										if (addissue)
											m_TopologyNode.AddIssue(new clsIssueMasterConfiguration(m_TopologyNode));
										break;
									// Configured objects
									case enumMasterConfiguration.Configured:
										additem = configuredstate == enumConfiguredState.ConfiguredAndNotAvailable;
										break;
									// Plugged objects
									case enumMasterConfiguration.Plugged:
										additem = (configuredstate == enumConfiguredState.NotConfiguredAndAvailable);
										break;
								}
							}
						}

						if (additem)
						{
							//Only add if not already in list! Device can have multiple Protokollconfigurations
							clsSemanticId si = scanitem.GetItem(enumSemanticId.IdAddress);
							foreach (clsSemanticIdList devitem in m_ScanList)
							{
								clsSemanticId si2 = devitem.GetItem(enumSemanticId.IdAddress);
								bool bSameModemAddress = false;
								// Two entries match on address when both lack an IdAddress or both
								// have one with equal values; IsEqualDevice must also agree.
								if (si2 == null && si == null)
								{
									bSameModemAddress = true;
								}
								else if (si2 != null && si != null)
								{
									bSameModemAddress  = si.Value == si2.Value;
								}
								
								if (bSameModemAddress &&
									devitem.IsEqualDevice(scanitem, false) == true)
								{
									// The existing entry takes on the current protocol and adds it
									// to its protocol list, and the new item is discarded.
									devitem.SetData(enumSemanticId.Protocol, m_ProtocolCol[m_CurrentProtocolIndex].Name);
									devitem.AddProtocol(m_ProtocolCol[m_CurrentProtocolIndex]);
									additem = false;
									break;
								}
							}
						}

						#endregion

						if (additem) m_ScanList.Add(scanitem);
					}
				}
			}
		}

		
		/// <summary>
		/// Looks up the configured channel and sends a scan request for the current protocol. An
		/// IFdtChannelScan channel needs an FDT 1.2.1 stylesheet, and an IFdtChannelSubTopology
		/// channel needs an FDT 1.2 one. On success the answer arrives through one of the
		/// OnScanResponse handlers. On failure it either moves to the next protocol or ends the
		/// action.
		/// </summary>
		void StartScan(object state)
		{
			bool success = false;
			bool stop = false;

			string errortext = "";

			try
			{
				PWDebug.ShowData(TraceClasses.Result, "clsActionScanFDT121->StartScan: " +
					m_ScanProjectNode.Caption + "->" + m_ChannelName);
				
				IFdtChannelCollection chcol = modFdtCall.GetChannels(m_ScanProjectNode, m_DtmChannel);
				IFdtChannel chobj = null;
				if (chcol != null)
				{
					for (int i = 1; i <= chcol.Count; i++)
					{
						chobj = modFdtCall.get_Item(m_ScanProjectNode, chcol, i);
						if (chobj != null)
						{
							if (m_ChannelName == "")
							{
								success = true;
								break;
							}
							string path = modFdtCall.GetChannelPath(m_ScanProjectNode, chobj);
							string root = "";
							// And then remove trailing path components
							clsStringUtil.NextString(ref path, "/", ref root, true);
							if (path == m_ChannelName)
							{
								success = true;
								break;
							}
						}
					}
					if (success == false)
					{
						errortext = "Channel <" + m_ChannelName + "> not found in channel collection of dtm <" + m_ScanProjectNode.Caption + ">";
					}
				}
				else
				{
					errortext += "Determine IFdtChannelCollection for dtm <" + m_ScanProjectNode.Caption + "> failed. Error:";
					if (!string.IsNullOrEmpty(modFdtCall.LastError))
						errortext += modFdtCall.LastError;
					else
						errortext += "Unknown error";
				}

				if (success == true)
				{
					m_ChannelScan = chobj as IFdtChannelScan;
					if (m_ChannelScan != null)
					{
						if (clsActionScanFDT121.GetFDT121XslTransformationFile(m_ProtocolCol[m_CurrentProtocolIndex].Id,
							m_QuaneVel) == "")
						{
							m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError,
								clsHelper.GetString(m_Addin, enumLanguageId.ScanNoTransformationAvailable));
							success = false;
						}
						else
						{
							// Sets the id the FDT 1.2.1 response must carry before the request
							// goes out, so a quick response can already match it.
							string req = clsStringUtil.FillString(CSCANREQUEST, clsStringUtil.RemoveBraces(m_ProtocolCol[m_CurrentProtocolIndex].Id));
							m_RefId = PWUtil5.clsGuid.GetGuid(true);
							if (!modFdtCall.ScanRequest(m_ScanProjectNode, m_ChannelScan, m_RefId, req))
							{
								m_TopologyNode.AddIssue(new clsIssueDTMConfiguration(m_TopologyNode,
									clsHelper.GetString(m_Addin, enumLanguageId.ScanStartFailed)));
								m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError,
									clsHelper.GetString(m_Addin, enumLanguageId.ScanStartFailed));
								stop = true;
								success = false;
							}
						}
					}
					else
					{
						IFdtChannelSubTopology sub = chobj as IFdtChannelSubTopology;
						if (sub != null)
						{
							if (clsActionScanFDT121.GetFDT12XslTransformationFile(m_ProtocolCol[m_CurrentProtocolIndex].Id,
								m_QuaneVel) == "")
							{
								m_TopologyNode.AddIssue(new clsIssueScanNotSupported(m_TopologyNode));
								m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError,
									clsHelper.GetString(m_Addin, enumLanguageId.ScanNoTransformationAvailable));
								success = false;
								stop = true;
							}
							else
							{
								// The FDT 1.2 invoke id is stored brace-free and upper-cased, so
								// it matches the handler's upper-cased comparison.
								m_RefId = clsStringUtil.RemoveBraces(clsGuid.GetGuid(false)).ToUpper();
								success = modFdtCall.ScanRequest(m_ScanProjectNode, sub, m_RefId);
								if (!success)
								{
									m_TopologyNode.AddIssue(new clsIssueDTMConfiguration(m_TopologyNode,
										clsHelper.GetString(m_Addin, enumLanguageId.ScanStartFailed)));
									stop = true;
								}
							}
						}
						else
						{
							// A channel that supports neither scan interface fails without its own
							// message and falls through to the generic not-supported entry below.
							success = false;
						}
					}
				}
			}
			catch (Exception exc)
			{
				errortext = "StartScan Exception: " + exc.Message;
				// An exception is reported through the generic issue below, not treated as an
				// already-reported stop.
				stop = false;
			}
			
			#region ***Bearbeitung der Scan-Aktion-Ergebnisse***

			if (success == false)
			{
				// When stop is set an issue was already added for this failure, so a second one is
				// skipped.
				if (this.State != enumActionState.Done && !stop)
				{
					m_TopologyNode.AddIssue(new clsIssueScanNotSupported(m_TopologyNode));
					if (errortext == "")
					{
						errortext = clsHelper.GetString(m_Addin, enumLanguageId.ScanStartNotSupportedDeviceType);
					}
					m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError, errortext);
				}

				// Moves on if protocols remain or an earlier request succeeded. Example: with 3
				// protocols, a failure at index 2 after an earlier success still calls
				// StartNextScan, which then finishes the protocol phase; with no earlier success
				// the observer is removed and the action ends.
				if (m_CurrentProtocolIndex < m_ProtocolCol.Count - 1 || m_ScanSuccess == true)
				{
					// next protocol
					StartNextScan();
					return;
				}
				else
				{
					if (m_ScanProjectNode != null)
					{
						m_ScanProjectNode.BeginRemoveObjectCallbackObserver(clsGuid.GetGuid(false), this, null, null);
						m_ScanProjectNode = null;
					}
				}

				if (this.State != enumActionState.Done)
				{
					SetState(enumActionState.Done);
				}
			}
			else
			{
				// we have to reset!
				m_ScanSuccess = true;
			}

			#endregion
		}

		/// <summary>
		/// Completion callback for the observer registration started in StateMachine_Scan. Success
		/// starts the first scan request. Failure unregisters, drops the project node and ends the
		/// action with a not-supported issue.
		/// </summary>
		void ProjectNode_AddObjectCallbackObserver(IAsyncResult result)
		{
			bool success = false;
			string errortext = "";

			try
			{
				success = m_ScanProjectNode.EndAddObjectCallbackObserver(result);
				if (!success)
				{
					errortext = "AddObjectCallbackObserver returned false";
				}
			}
			catch (Exception exc)
			{
				errortext = "AddObjectCallbackObserver Exception: " + exc.Message;
			}

			if (success)
			{
				StartScan(null);
			}
			else
			{
				m_ScanProjectNode.BeginRemoveObjectCallbackObserver(clsGuid.GetGuid(false), this, null, null);
				m_ScanProjectNode = null;

				if (this.State != enumActionState.Done)
				{
					#region ***Report issue***
					m_TopologyNode.AddIssue(new clsIssueScanNotSupported(m_TopologyNode));
					m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError, errortext);
					#endregion
					SetState(enumActionState.Done);
				}
			}
		}
		#endregion

		#region - IDtmScanEvents -
		/// <summary>
		/// FDT 1.2.1 response handler. StateDone and TriggerScanActive run for every call, even for
		/// an invoke id that does not match. A matching, final response is transformed and
		/// collected before moving on. A provisional one is ignored and m_RefId kept, so a later
		/// final response with the same id is still handled.
		/// </summary>
		void IDtmScanEvents.OnScanResponse(string invokeId, string response)
		{
			try
			{
				PWDebug.ShowData(TraceClasses.Result, "IDtmScanEvents->OnScanResponse: " + invokeId + " <" + response + ">");

				StateDone();

				if (m_TopologyNode != null)
				{
					m_TopologyNode.TriggerScanActive();
				}

				if (invokeId.ToUpper() == m_RefId)
				{
					#region ***Check resultState of response***
					if (response != "")
					{
						bool bCheckOk = true;
						// Check if node result is provisional, then a backup has to be set back to the node
						clsXml xmlresponse = new clsXml();
						XmlElement node = null;
						xmlresponse.XmlStream = response;
						// Only the first top-level element carrying resultState decides:
						// "provisional" blocks processing, and any other value allows it.
						foreach (var item in xmlresponse.DocumentElement.ChildNodes)
						{
							node = item as XmlElement;
							if (node != null)
							{
								if (node.HasAttribute("resultState"))
								{
									if (node.Attributes["resultState"].Value != "provisional")
									{
										break;
									}
									bCheckOk = false;
									break;
								}
							}
						}
						#endregion
						if (bCheckOk)
						{
							#region ***Create END Task***
							m_RefId = "";
							if (response != "")
							{
								String errormesg = "";

								string xmldoc = TransformXml(GetFDT121XslTransformationFile(m_ProtocolCol[m_CurrentProtocolIndex].Id,
									m_QuaneVel), response, ref errormesg);
								if (xmldoc != "")
								{
									FillScanList(xmldoc);

									// For Lifelist one scan per dtm channel
									StartNextScan();
								}
								else
								{
									// An empty transformation moves on if protocols remain or an
									// earlier response filled the list; only a failure on the last
									// protocol with no collected response ends the action as
									// invalid.
									if (m_CurrentProtocolIndex < m_ProtocolCol.Count - 1 || m_ScanResponseSuccess == true)
									{
										// next protocol
										StartNextScan();
										return;
									}
									else
									{
										m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError,
											clsHelper.GetString(m_Addin, enumLanguageId.ScanResponseInvalid) +
											" (" + errormesg + ")");
										m_TopologyNode.AddIssue(new clsIssueDTMConfiguration(m_TopologyNode,
											clsHelper.GetString(m_Addin, enumLanguageId.ScanResponseInvalid)));
										SetState(enumActionState.Done);
									}
								}
							}
							#endregion
						}
					}
					else
					{
						m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError,
							clsHelper.GetString(m_Addin, enumLanguageId.ScanResponseInvalid));
						m_TopologyNode.AddIssue(new clsIssueDTMConfiguration(m_TopologyNode,
							clsHelper.GetString(m_Addin, enumLanguageId.ScanResponseInvalid)));
						SetState(enumActionState.Done);
					}
				}
			}
			catch (Exception exc)
			{
				if (m_TopologyNode != null)
				{
					m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError, "Exception in OnScanResponse: " + exc.Message);
				}
				SetState(enumActionState.Done);
			}

		}

		/// <summary>
		/// Hardware-identification responses are ignored by this action.
		/// </summary>
		void IDtmScanEvents.OnScanHardwareResponse(string invokeId, string response)
		{

		}
		#endregion

		#region - IDtmEvents -
		/// <summary>
		/// FDT1.2
		/// </summary>
		void IDtmEvents.OnScanResponse(string invokeId, string response)
		{
			try
			{
				PWDebug.ShowData(TraceClasses.Result, "IDtmEvents->OnScanResponse: " + invokeId + " <" + response + ">");

				StateDone();

				if (invokeId.ToUpper() == m_RefId)
				{
					m_RefId = "";
					clsXml xmlresponse = new clsXml();

					if (clsActionScanFDT121.GetFDT12XslTransformationFile(m_ProtocolCol[m_CurrentProtocolIndex].Id,
							m_QuaneVel) == "")
					{
						m_TopologyNode.AddIssue(new clsIssueScanNotSupported(m_TopologyNode));
						m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError,
							clsHelper.GetString(m_Addin, enumLanguageId.ScanNoTransformationAvailable));
						SetState(enumActionState.Done);
					}
					else
					{
						String errormesg = "";
						bool bforce_exit = false;

						string xmldoc = TransformXml(GetFDT12XslTransformationFile(m_ProtocolCol[m_CurrentProtocolIndex].Id,
							m_QuaneVel), response, ref errormesg);
						if (xmldoc != "")
						{
							FillScanList(xmldoc);

							m_CurrentProtocolIndex++;
							// Same end condition as StartNextScan: past the last protocol the list
							// is interpreted and hardware identification begins.
							if (m_CurrentProtocolIndex < m_ProtocolCol.Count)
							{
								// next protocol
								AsyncResultFactory.StartAction(null, StartScan);
							}
							else
							{
								InterpretScanIdentification();
								SetScanState(clsActionScanBase.enumScanState.HardwareIdent);
								StateMachine();
							}
						}
						else
						{
							if (m_CurrentProtocolIndex < m_ProtocolCol.Count - 1 || m_ScanResponseSuccess == true)
							{
								// next protocol
								StartNextScan();
								return;
							}
							else
							{
								m_TopologyNode.AddIssue(new clsIssueDTMConfiguration(m_TopologyNode,
									clsHelper.GetString(m_Addin, enumLanguageId.ScanTransformationError)));
								m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError,
									clsHelper.GetString(m_Addin, enumLanguageId.ScanTransformationError) +
									" (" + errormesg + ")");
								bforce_exit = true;
							}
						}

						// Only a failed transformation on the last protocol with nothing collected
						// ends the action here.
						if (bforce_exit) SetState(enumActionState.Done);
					}
				}
				else
				{
					PWDebug.ShowData(TraceClasses.Result, "IDtmEvents->OnScanResponse: " + invokeId + " -> Invalid scan response");
				}
			}
			catch (Exception exc)
			{
				if (m_TopologyNode != null)
				{
					m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError, "Exception in OnScanResponse: " + exc.Message);
				}
				SetState(enumActionState.Done);
			}
		}

		/// <summary>
		/// FDT1.2
		/// </summary>
		void IDtmEvents.OnProgress(string systemTag, string title, short percent, bool show)
		{
			// The field is read once, so the null check and both calls below use the same node.
			clsTopologyNode node = m_TopologyNode;
			if (node != null)
			{
				// FDT reports percent as 0..100, which OnScanProgress maps into the state's 10-point
				// slot, so 75 becomes 7 (integer division).
				OnScanProgress(this, node, percent, m_ProgressText);
				node.TriggerScanActive();
			}
		}

		/// <summary>
		/// The remaining DTM notifications do not affect the scan and are ignored.
		/// </summary>
		void IDtmEvents.OnApplicationClosed(string invokeId)
		{
		}

		void IDtmEvents.OnChannelFunctionChanged(string systemTag, string channelPath)
		{
		}

		void IDtmEvents.OnDownloadFinished(string invokeId, bool success)
		{
		}

		void IDtmEvents.OnErrorMessage(string systemTag, string errorMessage)
		{
		}

		void IDtmEvents.OnFunctionChanged(string systemTag)
		{
		}

		void IDtmEvents.OnInvokedFunctionFinished(string invokeId, bool success)
		{
		}

		void IDtmEvents.OnNavigation(string systemTag)
		{
		}

		void IDtmEvents.OnOnlineStateChanged(string systemTag, bool onlineState)
		{
		}

		void IDtmEvents.OnParameterChanged(string systemTag, string parameter)
		{
		}

		void IDtmEvents.OnPreparedToRelease(string systemTag)
		{
		}

		void IDtmEvents.OnPreparedToReleaseCommunication(string systemTag)
		{
		}

		void IDtmEvents.OnPrint(string systemTag, string functionCall)
		{
		}

		void IDtmEvents.OnUploadFinished(string invokeId, bool success)
		{
		}
		#endregion

		/// <summary>
		/// Lets StartNextScan re-post itself to the GUI thread through BeginInvoke.
		/// </summary>
		delegate void DelegateStartNextAction();
	}
}

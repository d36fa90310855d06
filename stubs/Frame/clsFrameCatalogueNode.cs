// Stand-in for the frame application: an entry of its device catalogue, one DTM device type. It
// describes the device types the DTM supports (DeviceTypes) and creates the stand-in DTM object for
// a project node of this type.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security;
using System.Text;

using Fdt.Dtm;
using PWID.Classes;
using PWID.Enumerations;
using PWID.Interfaces;
using PWUtil5;

namespace FrameStandIn
{
    public class clsFrameCatalogueNode : IQuaneVelCatalogueNode, IQuaneVelCatalogueNodeInfo
    {
        public clsFrameCatalogueNode(string name, QuaneVelEnumObjectTyp objecttyp, Func<clsFrameProjectNode, object> dtmfactory)
        {
            Name = name;
            ObjectTyp = objecttyp;
            DtmFactory = dtmfactory;
            Id = clsGuid.GetGuid(false);
            Vendor = "Stand-in vendor";
            Description = name;
            Visible = true;
            SupportedProtocols = new List<QuaneVelProtocol>();
            RequiredProtocols = new List<QuaneVelProtocol>();
            ChannelNames = new List<string>();
            UseCases = new List<QuaneVelEnumDeviceUseCase>();
            DiagnosisMenu = new List<QuaneVelMenuItem>();
            AssetsMenu = new List<QuaneVelMenuItem>();
            DeviceTypes = new List<DeviceIdentInfo>();
        }

        #region Stand-in settings

        /// <summary>Creates the DTM object of a project node; null for a type without DTM object.</summary>
        public Func<clsFrameProjectNode, object> DtmFactory { get; private set; }

        /// <summary>One channel node is created per name for each device of this type.</summary>
        public List<string> ChannelNames { get; private set; }

        public List<QuaneVelProtocol> SupportedProtocols { get; private set; }
        public List<QuaneVelProtocol> RequiredProtocols { get; private set; }
        /// <summary>null: no restriction of the protocols to scan.</summary>
        public List<QuaneVelProtocol> SupportedScanProtocols { get; set; }
        public List<QuaneVelEnumDeviceUseCase> UseCases { get; private set; }
        public List<QuaneVelMenuItem> DiagnosisMenu { get; private set; }
        public List<QuaneVelMenuItem> AssetsMenu { get; private set; }

        /// <summary>The device types the DTM supports and how they identify themselves.</summary>
        public List<DeviceIdentInfo> DeviceTypes { get; private set; }

        /// <summary>An FDT 2.0 DTM hands its identification over as objects, an FDT 1.2 DTM as XML.</summary>
        public bool Fdt20 { get; set; }

        #endregion

        #region IQuaneVelCatalogueNode

        public string Id { get; private set; }
        public string Version { get { return "1.0"; } }
        public QuaneVelEnumObjectTyp ObjectTyp { get; private set; }
        public string Name { get; private set; }
        public string Vendor { get; set; }
        public string Description { get; set; }
        public string DeviceTypeVersion { get { return "1.0"; } }
        public string DeviceTypeVersionDate { get { return "2026-01-01"; } }
        public string DeviceTypeId { get { return ""; } }

        public string DTMId
        {
            get { return Id; }
        }

        public bool Visible { get; set; }

        ReadOnlyCollection<QuaneVelProtocol> IQuaneVelCatalogueNode.SupportedProtocols
        {
            get { return SupportedProtocols.AsReadOnly(); }
        }

        ReadOnlyCollection<QuaneVelProtocol> IQuaneVelCatalogueNode.RequiredProtocols
        {
            get { return RequiredProtocols.AsReadOnly(); }
        }

        public bool UseCaseSupported(QuaneVelEnumDeviceUseCase usecase)
        {
            return UseCases.Contains(usecase);
        }

        #endregion

        #region IQuaneVelCatalogueNodeInfo

        ReadOnlyCollection<QuaneVelProtocol> IQuaneVelCatalogueNodeInfo.SupportedScanProtocols
        {
            get { return SupportedScanProtocols == null ? null : SupportedScanProtocols.AsReadOnly(); }
        }

        public IAsyncResult BeginGetIdentificationInformation(string invokeid, string protocolid, AsyncCallback callback, object state)
        {
            clsFrameResult result = new clsFrameResult(state);
            result.Complete(Fdt20 ? (object)DeviceTypes.AsReadOnly() : IdentificationXml(), null);
            if (callback != null)
            {
                callback(result);
            }
            return result;
        }

        public object EndGetIdentificationInformation(IAsyncResult result)
        {
            return ((clsFrameResult)result).End();
        }

        /// <summary>The DTM's own description of its device types, which the schema folder's transformation reads.</summary>
        private string IdentificationXml()
        {
            StringBuilder xml = new StringBuilder("<FDT><DtmDeviceTypes>");
            foreach (DeviceIdentInfo info in DeviceTypes)
            {
                xml.Append("<DeviceType supportLevel=\"" + info.SupportLevel + "\"");
                AppendValue(xml, "manufacturer", info.ManufacturerId);
                AppendValue(xml, "deviceType", info.DeviceTypeId);
                AppendValue(xml, "hardwareRevision", info.HardwareRevision);
                AppendValue(xml, "softwareRevision", info.SoftwareRevision);
                xml.Append("/>");
            }
            return xml.Append("</DtmDeviceTypes></FDT>").ToString();
        }

        /// <summary>A value given by a regular expression is written as name + "Match".</summary>
        private static void AppendValue(StringBuilder xml, string name, DeviceIdentValue<string> value)
        {
            if (value != null)
            {
                bool regex = value.RegularExpressions != null && value.RegularExpressions.Count > 0;
                xml.Append(" " + name + (regex ? "Match" : "") + "=\"" + SecurityElement.Escape(regex ? value.RegularExpressions[0].Text : value.Value) + "\"");
            }
        }

        #endregion
    }
}
